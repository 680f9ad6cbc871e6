/*
 * Counts orders and entered tickets per event for the dashboard. Orders are read from the database
 * as one row each, with their status, whether their reservation is still running, and their seat
 * total. Entered tickets are grouped in the database by exact event id. Both sets are then merged
 * in memory under event ids compared without case.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    /// <summary>
    /// Per event: seats of paid orders and of pending orders whose reservation is still live,
    /// the number of cancelled and manual-review orders, and the tickets that have entered. Event
    /// ids that differ only in case count as one event.
    /// </summary>
    public async Task<IReadOnlyList<EventTicketEventCounts>> GetEventCountsAsync(string storeId, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        var orders = await db.Orders.AsNoTracking()
            .Where(value => value.StoreId == storeId)
            .Select(value => new { value.EventId, value.Status, Live = value.ReservationExpiresAt > now, Quantity = value.Lines.Sum(line => line.Quantity) })
            .ToListAsync(cancellationToken);
        // Only tickets with at least one entrance count. Because grouping here uses the exact id,
        // "e1" and "E1" can come back as separate keys, and they are added together below.
        var entered = await db.Tickets.AsNoTracking()
            .Where(value => value.StoreId == storeId && value.EntranceCount > 0)
            .GroupBy(value => value.EventId)
            .Select(group => new { EventId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(value => value.EventId, value => value.Count, cancellationToken);
        // Distinct keeps the first spelling it sees, taking order ids before ticket ids. For
        // example, orders under "e1" and an entered ticket under "E1" give one entry keyed "e1",
        // whose Entered is the sum of both groups.
        return orders.Select(value => value.EventId).Concat(entered.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(eventId =>
            {
                var own = orders.Where(value => string.Equals(value.EventId, eventId, StringComparison.OrdinalIgnoreCase)).ToList();
                // Sold and Pending count seats, while Cancelled and ManualReview count orders.
                // Statuses are compared with the enum member names as stored strings.
                return new EventTicketEventCounts(eventId,
                    own.Where(value => value.Status == nameof(TicketOrderStatus.Paid)).Sum(value => value.Quantity),
                    own.Where(value => value.Status == nameof(TicketOrderStatus.Pending) && value.Live).Sum(value => value.Quantity),
                    own.Count(value => value.Status == nameof(TicketOrderStatus.Cancelled)),
                    own.Count(value => value.Status == nameof(TicketOrderStatus.ManualReview)),
                    entered.Where(value => string.Equals(value.Key, eventId, StringComparison.OrdinalIgnoreCase)).Sum(value => value.Value));
            })
            .ToList();
    }
}
