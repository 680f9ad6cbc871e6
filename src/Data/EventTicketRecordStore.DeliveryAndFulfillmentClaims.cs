/*
 * Hands out time-limited claims on a stored ticket order so that only one caller at a time
 * delivers its tickets or fulfills its pending payment. Each method loads the order row in a fresh
 * context and returns early with a status when the row is missing, in the wrong state, or held
 * under an unexpired token. Otherwise it writes a new random token with an expiry, bumps Version
 * and saves, retrying the whole read-check-write when the save reports a concurrency conflict.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    public async Task<DeliveryClaim> TryClaimDelivery(string storeId, string orderId, DateTimeOffset now, TimeSpan lease, CancellationToken cancellationToken = default)
    {
        // Each attempt opens a new context, so a retry rereads the current row instead of reusing
        // the stale tracked entity; conflicts on attempts 0 to 8 are swallowed, while on attempt 9
        // the filter is false and the save's exception propagates.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await using var ctx = await _contexts.CreateDbContextAsync(cancellationToken);
            var record = await ctx.Orders.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
            if (record is null)
                return new DeliveryClaim(DeliveryClaimStatus.Unavailable, null, null);
            var order = DeserializeOrder(record.Payload, record.Status, record.InvoiceId);
            if (order is null || order.Status != TicketOrderStatus.Paid)
                return new DeliveryClaim(DeliveryClaimStatus.Unavailable, order, null);
            // Either the column flag or the flag in the serialized payload is enough to treat the
            // order as delivered.
            if (record.DeliverySent || order.DeliverySent)
                return new DeliveryClaim(DeliveryClaimStatus.AlreadyDelivered, order, null);
            // A scheduled retry in the future blocks claiming; with nextAt one minute after now
            // the result is Unavailable.
            if (record.DeliveryNextAttemptAt is { } nextAt && nextAt > now)
                return new DeliveryClaim(DeliveryClaimStatus.Unavailable, order, null);
            // Only an unexpired token blocks; once expiresAt is at or before now, the old token is
            // overwritten and the lease passes to this caller.
            if (!string.IsNullOrWhiteSpace(record.DeliveryToken) && record.DeliveryTokenExpiresAt is { } expiresAt && expiresAt > now)
                return new DeliveryClaim(DeliveryClaimStatus.InProgress, order, null);

            var token = Guid.NewGuid().ToString("N");
            record.DeliveryToken = token;
            // With now at 12:00 and a five-minute lease, other callers see InProgress until 12:05.
            record.DeliveryTokenExpiresAt = now + lease;
            record.Version++;
            try
            {
                await ctx.SaveChangesAsync(cancellationToken);
                return new DeliveryClaim(DeliveryClaimStatus.Acquired, order, token);
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9)
            {
            }
        }

        throw new DbUpdateConcurrencyException("The ticket delivery claim changed repeatedly.");
    }

    public async Task<FulfillmentClaim> TryClaimFulfillment(string storeId, string orderId, string invoiceId, DateTimeOffset now, TimeSpan lease, CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await using var ctx = await _contexts.CreateDbContextAsync(cancellationToken);
            var record = await ctx.Orders.SingleOrDefaultAsync(value => value.StoreId == storeId && value.Id == orderId, cancellationToken);
            if (record is null)
                return new FulfillmentClaim(FulfillmentClaimStatus.Unavailable, null, null);
            var order = DeserializeOrder(record.Payload, record.Status, record.InvoiceId);
            // The invoice id is compared ordinally, so a call naming a different invoice cannot
            // fulfill this order.
            if (order is null || !string.Equals(record.InvoiceId, invoiceId, StringComparison.Ordinal))
                return new FulfillmentClaim(FulfillmentClaimStatus.Unavailable, order, null);
            // An order already Paid counts as fulfilled; any status other than Pending or Paid is
            // Unavailable.
            if (order.Status == TicketOrderStatus.Paid)
                return new FulfillmentClaim(FulfillmentClaimStatus.AlreadyFulfilled, order, null);
            if (order.Status != TicketOrderStatus.Pending)
                return new FulfillmentClaim(FulfillmentClaimStatus.Unavailable, order, null);
            // Same lease rule as delivery: an expired fulfillment token can be replaced.
            if (!string.IsNullOrWhiteSpace(record.FulfillmentToken) && record.FulfillmentExpiresAt is { } expiresAt && expiresAt > now)
                return new FulfillmentClaim(FulfillmentClaimStatus.InProgress, order, null);

            var token = Guid.NewGuid().ToString("N");
            record.FulfillmentToken = token;
            record.FulfillmentExpiresAt = now + lease;
            record.Version++;
            try
            {
                await ctx.SaveChangesAsync(cancellationToken);
                return new FulfillmentClaim(FulfillmentClaimStatus.Acquired, order, token);
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9)
            {
            }
        }

        throw new DbUpdateConcurrencyException("The ticket fulfillment claim changed repeatedly.");
    }
}
