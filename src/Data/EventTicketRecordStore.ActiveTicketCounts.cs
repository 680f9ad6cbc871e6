/*
 * Sums, per event and ticket type, the ticket quantities on one store's orders that still count as
 * active at a given moment. One database query groups and sums the matching order lines, and an
 * in-memory pass then builds nested dictionaries keyed without regard to letter case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    /// <summary>
    /// Returns event id to (ticket type id to quantity); events or types with no active lines are
    /// absent rather than zero.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, Dictionary<string, int>>> GetActiveTicketCountsByEventIdsAsync(
        string storeId,
        IReadOnlyCollection<string> eventIds,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Skips opening a database context when there is nothing to look up.
        if (eventIds.Count == 0)
        {
            return new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        }

        // A fresh context per call, disposed when the method returns.
        await using var context = await _contexts.CreateDbContextAsync(cancellationToken);

        // Joins on store id and order id together. An order is active if Paid; if Pending with its
        // reservation expiring after now; or if Pending with no invoice yet but an
        // invoice-creation token still valid after now. An expiry equal to now counts as expired.
        var activeLines = await context.OrderLines
            .AsNoTracking()
            .Join(
                context.Orders.AsNoTracking(),
                line => new { line.StoreId, line.OrderId },
                order => new { order.StoreId, OrderId = order.Id },
                (line, order) => new { line, order })
            .Where(item =>
                item.order.StoreId == storeId &&
                eventIds.Contains(item.line.EventId) &&
                (item.order.Status == "Paid" ||
                 item.order.Status == "Pending" && item.order.ReservationExpiresAt > now ||
                 item.order.Status == "Pending" &&
                 item.order.InvoiceId == null &&
                 item.order.InvoiceCreationToken != null &&
                 item.order.InvoiceCreationExpiresAt > now))
            .GroupBy(item => new { item.line.EventId, item.line.TicketTypeId })
            .Select(group => new
            {
                group.Key.EventId,
                group.Key.TicketTypeId,
                Quantity = group.Sum(value => value.line.Quantity)
            })
            .ToListAsync(cancellationToken);

        // Regrouped in memory so event ids, and ticket type ids, differing only in letter case
        // share one entry and their quantities are summed.
        return activeLines
            .GroupBy(value => value.EventId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.GroupBy(value => value.TicketTypeId, StringComparer.OrdinalIgnoreCase).ToDictionary(value => value.Key, value => value.Sum(line => line.Quantity), StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
    }
}
