using BTCPayServer.Data;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed class AddTicketCheckInsMigration
    : MigrationBase<EventTicketsDbContext>
{
    /// <summary>
    /// The check-in log that RecordCheckInAsync writes. IF NOT EXISTS lets the script run again
    /// without error; the unique index refuses a second check-in of one ticket.
    /// </summary>
    public static readonly string Sql = """
        CREATE TABLE IF NOT EXISTS "BTCPayServer.Plugins.TalleTo.EventTickets"."CheckIns" (
            "StoreId" character varying(64) NOT NULL,
            "Id" character varying(128) NOT NULL,
            "OrderId" character varying(128) NOT NULL,
            "TicketId" character varying(128) NOT NULL,
            "CheckedInAt" timestamp with time zone NOT NULL,
            CONSTRAINT "PK_CheckIns" PRIMARY KEY ("StoreId", "Id")
        );
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_CheckIns_Store_Order_Ticket"
            ON "BTCPayServer.Plugins.TalleTo.EventTickets"."CheckIns" ("StoreId", "OrderId", "TicketId");
        """;

    public AddTicketCheckInsMigration()
        : base("20260801010000_talleto_event_ticket_check_ins")
    {
    }

    public override Task MigrateAsync(
        EventTicketsDbContext dbContext,
        CancellationToken cancellationToken)
        => dbContext.Database.ExecuteSqlRawAsync(
            Sql,
            cancellationToken);
}
