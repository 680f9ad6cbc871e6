/*
 * Decides whether an order's ticket lines still fit each ticket type's capacity, and lists a
 * store's most recent stored orders. HasCapacityAsync runs on a context the caller supplies, while
 * ListStoredOrdersAsync opens and disposes its own context from the shared factory.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Text.Json;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    static async Task<bool> HasCapacityAsync(
        EventTicketOrderData record,
        TicketEvent item,
        DateTimeOffset now,
        EventTicketsDbContext db,
        CancellationToken cancellationToken)
    {
        // An order for a different event never fits, whatever its lines hold.
        if (!string.Equals(record.EventId, item.Id, StringComparison.OrdinalIgnoreCase))
            return false;
        // Lines are grouped by ticket type ignoring case, so two lines of 2 and 3 for the same
        // type are checked as one request of 5.
        foreach (var requested in record.Lines
                     .GroupBy(value => value.TicketTypeId, StringComparer.OrdinalIgnoreCase)
                     .Select(group => new
                     {
                         TicketTypeId = group.Key,
                         Quantity = group.Sum(value => value.Quantity)
                     }))
        {
            var ticketType = item.TicketTypes.FirstOrDefault(type =>
                string.Equals(type.Id, requested.TicketTypeId, StringComparison.OrdinalIgnoreCase));
            // A line naming a ticket type the event lacks fails the whole order.
            if (ticketType == null)
                return false;
            // A capacity of zero skips the limit check for that type.
            if (ticketType.Capacity == 0)
                continue;
            // Counts seats held by other orders, excluding this one so rechecking a stored order
            // doesn't count it twice. Held means paid, or pending with an unexpired reservation,
            // or pending with an unexpired invoice-creation token and no invoice yet.
            var reservedQuantity = await db.OrderLines
                .Join(
                    db.Orders,
                    storedLine => new { storedLine.StoreId, storedLine.OrderId },
                    storedOrder => new { storedOrder.StoreId, OrderId = storedOrder.Id },
                    (storedLine, storedOrder) => new { storedLine, storedOrder })
                .Where(value =>
                    value.storedOrder.StoreId == record.StoreId &&
                    value.storedOrder.Id != record.Id &&
                    value.storedLine.EventId == record.EventId &&
                    value.storedLine.TicketTypeId == requested.TicketTypeId &&
                    (value.storedOrder.Status == "Paid" ||
                     value.storedOrder.Status == "Pending" &&
                     (value.storedOrder.ReservationExpiresAt > now ||
                      (value.storedOrder.InvoiceId == null &&
                       value.storedOrder.InvoiceCreationToken != null &&
                       value.storedOrder.InvoiceCreationExpiresAt > now))))
                .SumAsync(value => value.storedLine.Quantity, cancellationToken);
            // With capacity 10 and 7 held, a request of 3 fits but 4 (total 11) fails.
            if (reservedQuantity + requested.Quantity > ticketType.Capacity)
                return false;
        }
        return true;
    }

    public async Task<IReadOnlyList<TicketOrder>> ListStoredOrdersAsync(
        string storeId,
        int take,
        CancellationToken cancellationToken)
    {
        // A take of 0 becomes 1 and 5000 becomes 1000.
        take = Math.Clamp(take, 1, 1000);
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        // Newest first, with Id breaking ties between equal timestamps so the order is stable.
        var values = await db.Orders
            .AsNoTracking()
            .Where(value => value.StoreId == storeId)
            .OrderByDescending(value => value.CreatedAt)
            .ThenByDescending(value => value.Id)
            .Take(take)
            .Select(value => new
            {
                value.Payload,
                value.Status,
                value.InvoiceId
            })
            .ToListAsync(cancellationToken);
        // Payloads that DeserializeOrder turns into null are dropped, so fewer than take orders
        // may come back.
        return values
            .Select(value => DeserializeOrder(value.Payload, value.Status, value.InvoiceId))
            .Where(value => value is not null)
            .Cast<TicketOrder>()
            .ToList();
    }
}
