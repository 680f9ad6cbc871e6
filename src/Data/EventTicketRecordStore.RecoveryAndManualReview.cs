/*
 * Both methods update a single ticket order row with optimistic retries. Each attempt opens a
 * fresh context, reloads the row and saves; a concurrency conflict on any of the first nine
 * attempts restarts the loop, and a conflict on the tenth propagates. Each method first checks
 * that the row exists and belongs to the given store, order and invoice, and returns false if it
 * does not. One method stamps a fulfillment-recovery check time, and the other moves an unpaid
 * order into manual review.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    /// <summary>
    /// Stamps the recovery check time only on orders that still need fulfillment: those that are
    /// Pending, or Paid but with DeliverySent still false.
    /// </summary>
    public async Task<bool> TryMarkFulfillmentRecoveryCheckedAsync(
        string storeId,
        string orderId,
        string invoiceId,
        DateTimeOffset checkedAt,
        CancellationToken cancellationToken)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // A new context per attempt keeps a retry from reusing the entity tracked from the
            // conflicting attempt.
            await using EventTicketsDbContext dbContext = await _contexts.CreateDbContextAsync(cancellationToken);
            try
            {
                EventTicketOrderData? record = await dbContext.Orders.SingleOrDefaultAsync(
                    value => value.StoreId == storeId && value.Id == orderId,
                    cancellationToken);
                // For example, status "Paid" with DeliverySent true returns false, while "Pending"
                // passes whatever DeliverySent holds.
                if (record is null ||
                    !string.Equals(record.InvoiceId, invoiceId, StringComparison.Ordinal) ||
                    (record.Status != "Pending" &&
                     (record.Status != "Paid" || record.DeliverySent)))
                {
                    return false;
                }

                record.FulfillmentRecoveryCheckedAt = checkedAt;
                record.Version++;
                // A conflict raised here is caught below, which sends the loop back to reload the
                // row.
                await dbContext.SaveChangesAsync(cancellationToken);
                return true;
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9)
            {
            }
        }

        throw new DbUpdateConcurrencyException(
            "The fulfillment recovery marker changed repeatedly.");
    }

    /// <summary>
    /// Returns false for an unknown order, a different invoice, an unreadable payload or an order
    /// already marked Paid.
    /// </summary>
    public async Task<bool> TryMarkManualReviewAsync(
        string storeId,
        string orderId,
        string invoiceId,
        TicketManualReviewReason reason,
        DateTimeOffset detectedAt,
        CancellationToken cancellationToken)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            await using EventTicketsDbContext dbContext = await _contexts.CreateDbContextAsync(cancellationToken);
            try
            {
                EventTicketOrderData? record = await dbContext.Orders
                    .Include(value => value.Lines)
                    .SingleOrDefaultAsync(
                        value => value.StoreId == storeId && value.Id == orderId,
                        cancellationToken);
                if (record is null ||
                    !string.Equals(record.InvoiceId, invoiceId, StringComparison.Ordinal))
                {
                    return false;
                }

                // The status checks below use the deserialized order rather than the raw Status
                // column.
                TicketOrder? order = DeserializeOrder(
                    record.Payload,
                    record.Status,
                    record.InvoiceId);
                if (order is null || order.Status == TicketOrderStatus.Paid)
                {
                    return false;
                }
                // Repeating the same reason returns true without writing, so the call is
                // idempotent. A different reason falls through and is applied again with the new
                // detectedAt.
                if (order.Status == TicketOrderStatus.ManualReview &&
                    order.ManualReviewReason == reason)
                {
                    return true;
                }

                MoveToManualReview(
                    dbContext,
                    record,
                    order,
                    reason,
                    detectedAt);
                await dbContext.SaveChangesAsync(cancellationToken);
                return true;
            }
            catch (DbUpdateConcurrencyException) when (attempt < 9)
            {
            }
        }

        throw new DbUpdateConcurrencyException(
            "The ticket order manual-review state changed repeatedly.");
    }
}
