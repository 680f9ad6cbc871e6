/*
 * Maps the order, order line, ticket and check-in classes to four tables in one schema. Each table
 * is keyed by StoreId plus its own id, so the same id may appear in different stores. Column
 * lengths and decimal precision are fixed here. Order lines are deleted along with their order,
 * and the Version columns on orders and tickets guard against concurrent overwrites. Most indexes
 * lead with StoreId, so queries scoped to one store can seek on it.
 */
#nullable enable
using BTCPayServer.Plugins.TalleTo.EventTickets.Attendance;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

/// <summary>
/// Event Tickets uses a dedicated EF Core context for orders, tickets, and scan activity. The context
/// maps materialised columns for efficient list, search, scan, retention, and recovery queries, while
/// retaining complete JSON data for detailed operations. It does not extend StoreDbContext.
/// </summary>
public sealed class EventTicketsDbContext(DbContextOptions<EventTicketsDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Default schema for every table configured below, which keeps them separate from other tables
    /// in the same PostgreSQL database.
    /// </summary>
    public const string Schema = "BTCPayServer.Plugins.TalleTo.EventTickets";

    public DbSet<EventTicketOrderData> Orders => Set<EventTicketOrderData>();
    public DbSet<EventTicketOrderLineData> OrderLines => Set<EventTicketOrderLineData>();
    public DbSet<IssuedEventTicketData> Tickets => Set<IssuedEventTicketData>();
    public DbSet<EventTicketCheckInData> CheckIns => Set<EventTicketCheckInData>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.HasDefaultSchema(Schema);

        EntityTypeBuilder<EventTicketOrderData> order = builder.Entity<EventTicketOrderData>();
        order.ToTable("Orders");
        // Composite key, so an order id only needs to be unique within its store.
        order.HasKey(value => new { value.StoreId, value.Id });
        order.Property(value => value.StoreId).HasMaxLength(64);
        order.Property(value => value.Id).HasMaxLength(128);
        order.Property(value => value.EventId).HasMaxLength(128);
        order.Property(value => value.EventName).HasMaxLength(240);
        order.Property(value => value.InvoiceId).HasMaxLength(128);
        order.Property(value => value.Status).HasMaxLength(32);
        order.Property(value => value.BuyerEmail).HasMaxLength(320);
        order.Property(value => value.InvoiceCreationToken).HasMaxLength(128);
        order.Property(value => value.FulfillmentToken).HasMaxLength(128);
        order.Property(value => value.DeliveryToken).HasMaxLength(128);
        // Allows 20 digits with 8 after the point, so the largest value is 999999999999.99999999.
        // Line UnitPrice uses the same scale.
        order.Property(value => value.Total).HasPrecision(20, 8);
        // EF Core adds the loaded Version to the WHERE clause of each update, so a row changed in
        // the meantime makes the save fail instead of being overwritten.
        order.Property(value => value.Version).IsConcurrencyToken();
        order.HasIndex(value => new { value.StoreId, value.CreatedAt });
        // The column order suits equality filters on store, event and status followed by a range
        // filter on ReservationExpiresAt.
        order.HasIndex(value => new { value.StoreId, value.EventId, value.Status, value.ReservationExpiresAt });
        order.HasIndex(value => new { value.StoreId, value.InvoiceId });
        // This index and the two named ones below start with Status rather than StoreId, so they
        // serve queries that are not limited to a single store.
        order.HasIndex(value => new { value.Status, value.FulfillmentExpiresAt, value.CreatedAt });
        order.HasIndex(value => new { value.Status, value.FulfillmentRecoveryCheckedAt, value.CreatedAt })
            .HasDatabaseName("IX_Orders_FulfillmentRecovery");
        order.HasIndex(value => new { value.Status, value.DeliverySent, value.DeliveryNextAttemptAt, value.DeliveryTokenExpiresAt })
            .HasDatabaseName("IX_Orders_DeliveryRecovery");

        EntityTypeBuilder<EventTicketOrderLineData> line = builder.Entity<EventTicketOrderLineData>();
        line.ToTable("OrderLines");
        // Position makes each line unique within its order, and different orders may reuse the
        // same positions.
        line.HasKey(value => new { value.StoreId, value.OrderId, value.Position });
        line.Property(value => value.StoreId).HasMaxLength(64);
        line.Property(value => value.OrderId).HasMaxLength(128);
        line.Property(value => value.EventId).HasMaxLength(128);
        line.Property(value => value.TicketTypeId).HasMaxLength(128);
        line.Property(value => value.UnitPrice).HasPrecision(20, 8);
        line.HasIndex(value => new { value.StoreId, value.EventId, value.TicketTypeId });
        // There is no navigation on the line side. The foreign key columns must be listed in the
        // same order as the principal key, StoreId then Id.
        line.HasOne<EventTicketOrderData>()
            .WithMany(value => value.Lines)
            .HasForeignKey(nameof(EventTicketOrderLineData.StoreId), nameof(EventTicketOrderLineData.OrderId))
            .HasPrincipalKey(nameof(EventTicketOrderData.StoreId), nameof(EventTicketOrderData.Id))
            .OnDelete(DeleteBehavior.Cascade);

        EntityTypeBuilder<IssuedEventTicketData> ticket = builder.Entity<IssuedEventTicketData>();
        ticket.ToTable("Tickets");
        ticket.HasKey(value => new { value.StoreId, value.Id });
        ticket.Property(value => value.StoreId).HasMaxLength(64);
        ticket.Property(value => value.Id).HasMaxLength(128);
        ticket.Property(value => value.EventId).HasMaxLength(128);
        ticket.Property(value => value.TicketTypeId).HasMaxLength(128);
        ticket.Property(value => value.OrderId).HasMaxLength(128);
        ticket.Property(value => value.CodeHash).HasMaxLength(128);
        ticket.Property(value => value.Version).IsConcurrencyToken();
        ticket.HasIndex(value => new { value.StoreId, value.LastActivityAt });
        ticket.HasIndex(value => new { value.StoreId, value.EventId, value.IssuedAt });
        ticket.HasIndex(value => new { value.StoreId, value.OrderId });
        // Unique within a store: a second ticket with the same code hash in one store fails to
        // insert, while another store may hold the same hash.
        ticket.HasIndex(value => new { value.StoreId, value.CodeHash }).IsUnique();

        EntityTypeBuilder<EventTicketCheckInData> checkIn = builder.Entity<EventTicketCheckInData>();
        checkIn.ToTable("CheckIns");
        // Keyed like the other tables. The link to orders and tickets exists only through the
        // OrderId and TicketId columns, since no foreign key is configured for it.
        checkIn.HasKey(value => new { value.StoreId, value.Id });
        checkIn.Property(value => value.StoreId).HasMaxLength(64);
        checkIn.Property(value => value.Id).HasMaxLength(128);
        checkIn.Property(value => value.OrderId).HasMaxLength(128);
        checkIn.Property(value => value.TicketId).HasMaxLength(128);
        // One check-in per ticket: a second insert for the same ticket fails.
        checkIn.HasIndex(value => new { value.StoreId, value.OrderId, value.TicketId }).IsUnique();
    }
}
