/*
 * Reads ticket and order rows for one store without change tracking, opening and disposing a fresh
 * context per call. It aggregates ticket totals and per-event sales for a dashboard, and loads one
 * order's stored payload, status and invoice id for DeserializeOrder to rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    public async Task<EventTicketDashboardStats> GetDashboardStatsAsync(string storeId, CancellationToken cancellationToken = default)
    {
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        // Only composes the query; each count, sum and list below runs as its own database round
        // trip, so figures can disagree if tickets change between them.
        var tickets = db.Tickets
            .AsNoTracking()
            .Where(value => value.StoreId == storeId);

        var totalTickets = await tickets.CountAsync(cancellationToken);
        var insideTickets = await tickets.CountAsync(value => value.IsInside, cancellationToken);
        // The nullable long cast makes an empty store sum to null, which becomes 0, and avoids int
        // overflow on large totals.
        var totalEntrances = (await tickets.SumAsync(value => (long?)value.EntranceCount, cancellationToken)).GetValueOrDefault();

        // Counts are grouped in the database first; for example, ids "A" with 2 rows and "a" with
        // 3 end as one entry of 5.
        var groupedCounts = await tickets
            .GroupBy(value => value.EventId)
            .Select(group => new
            {
                EventId = group.Key,
                Count = group.Count()
            })
            .ToListAsync(cancellationToken);

        // Event ids compare case-insensitively here, so the counts of ids that differ only in case
        // are added together.
        return new EventTicketDashboardStats
        {
            TotalTickets = totalTickets,
            InsideTickets = insideTickets,
            TotalEntrances = totalEntrances,
            SoldByEvent = groupedCounts.GroupBy(value => value.EventId, StringComparer.OrdinalIgnoreCase).ToDictionary(
                value => value.Key,
                value => value.Sum(count => count.Count),
                StringComparer.OrdinalIgnoreCase)
        };
    }

    public async Task<TicketOrder?> GetOrderAsync(string storeId, string orderId, CancellationToken cancellationToken = default)
    {
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        // Only three columns are fetched; more than one matching row throws.
        var record = await db.Orders
            .AsNoTracking()
            .Where(value => value.StoreId == storeId && value.Id == orderId)
            .Select(value => new
            {
                value.Payload,
                value.Status,
                value.InvoiceId
            })
            .SingleOrDefaultAsync(cancellationToken);

        // No matching order gives null instead of an exception.
        return record is null ? null : DeserializeOrder(record.Payload, record.Status, record.InvoiceId);
    }
}
