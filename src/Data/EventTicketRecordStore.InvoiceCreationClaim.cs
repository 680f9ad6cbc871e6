/*
 * Grants a caller a time-limited lease to create the invoice for a pending ticket order by saving
 * a random token and an expiry on the order's row. Each attempt re-reads the row, returns early
 * when no claim is possible, and retries on concurrency failures.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    public async Task<InvoiceCreationClaim> TryClaimOrderInvoiceCreationAsync(
        string storeId,
        string orderId,
        DateTimeOffset now,
        TimeSpan lease,
        CancellationToken cancellationToken = default)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // A new context on each attempt makes a retry re-read the current row instead of
            // reusing the stale tracked copy.
            await using var ctx = await _contexts.CreateDbContextAsync(cancellationToken);
            var row = await ctx.Orders.SingleOrDefaultAsync(
                value => value.StoreId == storeId && value.Id == orderId,
                cancellationToken);
            if (row is null)
                return new InvoiceCreationClaim(InvoiceCreationClaimStatus.Unavailable, null, null);

            var order = DeserializeOrder(row.Payload, row.Status, row.InvoiceId);
            if (order is null || order.Status != TicketOrderStatus.Pending)
                return new InvoiceCreationClaim(InvoiceCreationClaimStatus.Unavailable, order, null);
            if (!string.IsNullOrWhiteSpace(row.InvoiceId))
                return new InvoiceCreationClaim(InvoiceCreationClaimStatus.ExistingInvoice, order, null);
            // A token with no expiry, or one at or before now, counts as abandoned, so the code
            // falls through and overwrites it.
            if (!string.IsNullOrWhiteSpace(row.InvoiceCreationToken)
                && row.InvoiceCreationExpiresAt is { } activeClaimExpiry
                && activeClaimExpiry > now)
                return new InvoiceCreationClaim(InvoiceCreationClaimStatus.InProgress, order, null);
            if (row.ReservationExpiresAt <= now)
                return new InvoiceCreationClaim(InvoiceCreationClaimStatus.Unavailable, order, null);
            var leaseExpiresAt = now.Add(lease);
            // A zero or negative lease, such as TimeSpan.Zero giving an expiry equal to now,
            // yields Unavailable instead of an already expired claim.
            if (leaseExpiresAt <= now)
                return new InvoiceCreationClaim(InvoiceCreationClaimStatus.Unavailable, order, null);

            var token = Guid.NewGuid().ToString("N");
            row.InvoiceCreationToken = token;
            row.InvoiceCreationExpiresAt = leaseExpiresAt;
            row.Version++;
            // On the tenth attempt the exception filter is false, so that failure goes to the
            // caller.
            try
            {
                await ctx.SaveChangesAsync(cancellationToken);
                // Only Acquired carries the token.
                return new InvoiceCreationClaim(InvoiceCreationClaimStatus.Acquired, order, token);
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9) { }
        }
        throw new DbUpdateConcurrencyException("The invoice creation claim changed repeatedly.");
    }
}
