/*
 * Adds four delivery-tracking columns to the Orders table, fills DeliverySent from each order's
 * JSON payload, then indexes the new columns together with Status. MigrateAsync sends the whole
 * script to the database as one raw SQL command through the plugin's context.
 */
using BTCPayServer.Data;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed class AddTicketDeliveryRetryMigration
    : MigrationBase<EventTicketsDbContext>
{
    /// <summary>
    /// Each column and the index use IF NOT EXISTS, so rerunning the script skips parts already
    /// applied. The UPDATE reads the 'deliverySent' key from Payload cast to jsonb; a payload
    /// without that key, such as {}, yields null, which COALESCE turns into false.
    /// </summary>
    public static readonly string Sql = """
        ALTER TABLE "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders"
            ADD COLUMN IF NOT EXISTS "DeliverySent" boolean NOT NULL DEFAULT false,
            ADD COLUMN IF NOT EXISTS "DeliveryNextAttemptAt" timestamp with time zone,
            ADD COLUMN IF NOT EXISTS "DeliveryToken" character varying(128),
            ADD COLUMN IF NOT EXISTS "DeliveryTokenExpiresAt" timestamp with time zone;
        UPDATE "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders"
            SET "DeliverySent" = COALESCE(("Payload"::jsonb ->> 'deliverySent')::boolean, false);
        CREATE INDEX IF NOT EXISTS "IX_Orders_DeliveryRecovery"
            ON "BTCPayServer.Plugins.TalleTo.EventTickets"."Orders"
            ("Status", "DeliverySent", "DeliveryNextAttemptAt", "DeliveryTokenExpiresAt");
        """;

    public AddTicketDeliveryRetryMigration()
        : base("20260727010000_talleto_event_ticket_delivery_retry")
    {
    }

    /// <summary>
    /// The script has no parameters, and the cancellation token is handed straight to
    /// ExecuteSqlRawAsync.
    /// </summary>
    public override Task MigrateAsync(
        EventTicketsDbContext dbContext,
        CancellationToken cancellationToken)
        => dbContext.Database.ExecuteSqlRawAsync(
            Sql,
            cancellationToken);
}
