/*
 * Turns a pending ticket order into a cancelled one and deletes its line rows, using one of two
 * entry points. The first cancels only for a caller that still holds the invoice-creation claim
 * token when no invoice has been attached. The second cancels once the reservation has lapsed and
 * no unexpired claim remains. Each attempt reloads the order in a fresh context, bumps Version and
 * saves, retrying up to ten times on a concurrency conflict.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    /// <summary>
    /// Returns false when the order is missing, already has an invoice, is held under a different
    /// token or is no longer pending; returns true once the cancellation is saved.
    /// </summary>
    public async Task<bool> TryCancelPendingInvoiceCreation(
        string storeId,
        string orderId,
        string claimToken,
        CancellationToken cancellationToken = default)
    {
        // A blank token is rejected before any database access.
        if (string.IsNullOrWhiteSpace(claimToken))
            return false;

        // Attempts 0 to 8 swallow a concurrency conflict and reload; on attempt 9 the exception
        // filter is false, so that conflict reaches the caller.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            EventTicketOrderData? row;
            await using (var context = await _contexts.CreateDbContextAsync(cancellationToken))
            {
                row = await context.Orders
                    .Include(value => value.Lines)
                    .SingleOrDefaultAsync(
                        value => value.StoreId == storeId && value.Id == orderId,
                        cancellationToken);

                if (row is null ||
                    !string.IsNullOrWhiteSpace(row.InvoiceId) ||
                    !string.Equals(row.InvoiceCreationToken, claimToken, StringComparison.Ordinal))
                {
                    return false;
                }

                var claimedOrder = DeserializeOrder(row.Payload, row.Status, row.InvoiceId);
                if (claimedOrder is null || claimedOrder.Status != TicketOrderStatus.Pending)
                    return false;

                claimedOrder.Status = TicketOrderStatus.Cancelled;
                row.InvoiceCreationToken = null;
                row.InvoiceCreationExpiresAt = null;
                // Removing the tracked lines and clearing the collection deletes the order's line
                // rows along with the status change.
                context.OrderLines.RemoveRange(row.Lines);
                row.Lines.Clear();
                ApplyOrder(row, claimedOrder, null);
                row.Version++;

                try
                {
                    await context.SaveChangesAsync(cancellationToken);
                    return true;
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9)
                {
                }
            }
        }

        throw new DbUpdateConcurrencyException("The claimed invoice creation could not be cancelled.");
    }

    /// <summary>
    /// Unlike the claim cancellation, this needs no token, but it refuses while a claim is still
    /// live.
    /// </summary>
    public async Task<bool> TryExpirePendingOrder(
        string storeId,
        string orderId,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            EventTicketOrderData? row;
            await using (var context = await _contexts.CreateDbContextAsync(cancellationToken))
            {
                row = await context.Orders
                    .Include(value => value.Lines)
                    .SingleOrDefaultAsync(
                        value => value.StoreId == storeId && value.Id == orderId,
                        cancellationToken);

                if (row is null)
                    return false;

                var expiredOrder = DeserializeOrder(row.Payload, row.Status, row.InvoiceId);
                // With now at 10:00, a reservation expiring at 10:05 keeps the order. An expired
                // reservation with a claim expiring at 10:02 keeps it too. A null expiry never
                // blocks, because a lifted comparison with null is false.
                if (expiredOrder is null || expiredOrder.Status != TicketOrderStatus.Pending ||
                    !string.IsNullOrWhiteSpace(row.InvoiceId) ||
                    row.ReservationExpiresAt > now ||
                    (!string.IsNullOrWhiteSpace(row.InvoiceCreationToken) &&
                     row.InvoiceCreationExpiresAt > now))
                {
                    return false;
                }

                expiredOrder.Status = TicketOrderStatus.Cancelled;
                row.InvoiceCreationToken = null;
                row.InvoiceCreationExpiresAt = null;
                context.OrderLines.RemoveRange(row.Lines);
                row.Lines.Clear();
                ApplyOrder(row, expiredOrder, null);
                row.Version++;

                try
                {
                    await context.SaveChangesAsync(cancellationToken);
                    return true;
                }
                catch (DbUpdateConcurrencyException) when (attempt < 9)
                {
                }
            }
        }

        throw new DbUpdateConcurrencyException("The expired reservation changed repeatedly while it was cancelled.");
    }
}
