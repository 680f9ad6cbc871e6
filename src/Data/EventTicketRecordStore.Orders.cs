/*
 * Builds one page of a store's ticket orders from the database, filtered by an optional event,
 * status and search text and sorted newest first. Query values are normalized and validated first.
 * The filtered count then fixes the valid page range, and only after that are the page's rows read
 * and turned into orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using Microsoft.EntityFrameworkCore;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data
{
    public sealed partial class EventTicketRecordStore
    {
        public async Task<EventTicketOrderPage> GetOrderPageAsync(
            string storeId,
            EventTicketOrderQuery? request,
            IReadOnlyCollection<TicketEvent> events,
            CancellationToken cancellationToken)
        {
            // A null query is treated as an empty one, so every filter falls back to its default.
            request ??= new EventTicketOrderQuery();
            var search = Normalize(request.OrderSearch, 200);
            var requestedEventId = Normalize(request.OrderEventId, 100);
            // The event filter applies only when the requested id matches one of the given events,
            // ignoring case; the matching event's own id is then used.
            var eventId = events.FirstOrDefault(value => string.Equals(value.Id, requestedEventId, StringComparison.OrdinalIgnoreCase))?.Id;
            // Status must both parse and be a defined enum member; anything else means no status
            // filter.
            var status = Enum.TryParse<TicketOrderStatus>(request.OrderStatus, true, out var parsedStatus) && Enum.IsDefined(parsedStatus)
                ? parsedStatus
                : (TicketOrderStatus?)null;
            // Page sizes outside the allowed set fall back to 25.
            var pageSize = EventTicketOrderQueryService.AllowedPageSizes.Contains(request.OrderPageSize) ? request.OrderPageSize : 25;

            await using var dbContext = await _contexts.CreateDbContextAsync(cancellationToken);
            var orders = dbContext.Orders
                .AsNoTracking()
                .Where(value => value.StoreId == storeId);
            if (eventId is not null)
                orders = orders.Where(value => value.EventId == eventId);
            if (status is not null)
            {
                var statusText = status.Value.ToString();
                orders = orders.Where(value => value.Status == statusText);
            }
            if (search is not null)
            {
                // Both sides are lowercased so the search ignores case.
                var lowered = search.ToLowerInvariant();
                orders = orders.Where(value => value.SearchText.ToLower().Contains(lowered));
            }

            var totalItems = await orders.CountAsync(cancellationToken);
            // Example: 51 orders at 25 per page gives 3 pages; zero orders still gives 1.
            var totalPages = Math.Max(1, (int)Math.Ceiling(totalItems / (double)pageSize));
            // Out-of-range pages are clamped, so page 9 of 3 becomes 3 and page 0 becomes 1.
            var page = Math.Clamp(request.OrderPage, 1, totalPages);

            var rows = await orders
                .OrderByDescending(value => value.CreatedAt)
                .ThenByDescending(value => value.Id)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(value => new { value.Payload, value.Status, value.InvoiceId })
                .ToListAsync(cancellationToken);

            // Rows for which DeserializeOrder returns null are dropped, so Orders can hold fewer
            // items than PageSize while TotalCount still counts them.
            return new EventTicketOrderPage
            {
                Orders = rows.Select(value => DeserializeOrder(value.Payload, value.Status, value.InvoiceId)).Where(value => value is not null).Cast<TicketOrder>().ToList(),
                Search = search,
                EventId = eventId,
                Status = status,
                Page = page,
                PageSize = pageSize,
                TotalCount = totalItems,
                TotalPages = totalPages
            };
        }
    }
}
