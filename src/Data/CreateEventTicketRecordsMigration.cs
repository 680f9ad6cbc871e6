/*
 * Runs the schema script stored in EventTicketRecordsSchema.CreateSql as a single raw SQL command
 * on the plugin's context, so any change to the created schema belongs in that string.
 */
using BTCPayServer.Data;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed class CreateEventTicketRecordsMigration
    : MigrationBase<EventTicketsDbContext>
{
    public CreateEventTicketRecordsMigration()
        : base("20260725010000_talleto_event_ticket_records")
    {
    }

    public override Task MigrateAsync(
        EventTicketsDbContext dbContext,
        CancellationToken cancellationToken)
        => dbContext.Database.ExecuteSqlRawAsync(
            EventTicketRecordsSchema.CreateSql,
            cancellationToken);
}
