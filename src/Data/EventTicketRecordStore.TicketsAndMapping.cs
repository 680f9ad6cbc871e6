/*
 * Persists issued event tickets and reads them back for order lookups, admissions paging and the
 * dashboard, and maps tickets and orders onto database rows. Each ticket or order is stored as a
 * JSON payload, with selected fields copied into plain columns so queries can filter and sort
 * without parsing the JSON. Reads go through DeserializeMany and drop any payload that comes back
 * null. Inserts use a fresh context per ticket and treat duplicate keys as already present.
 * Updates run inside a serializable transaction and retry on serialization failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

public sealed partial class EventTicketRecordStore
{
    public static readonly TimeSpan AbandonedOrderRetention = TimeSpan.FromDays(30);
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively; the same
    /// options must serve both Serialize and Deserialize so stored payloads round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<IssuedTicket>> GetTicketsByOrder(
        string storeId,
        string orderId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        // Sorting by issue time and then by id keeps the result order stable when two tickets
        // share a timestamp.
        var payloads = await db.Tickets.AsNoTracking()
            .Where(value => value.StoreId == storeId && value.OrderId == orderId)
            .OrderBy(value => value.IssuedAt).ThenBy(value => value.Id)
            .Select(value => value.Payload).ToListAsync(cancellationToken);
        return DeserializeMany<IssuedTicket>(payloads);
    }

    public async Task<IReadOnlyList<IssuedTicket>> GetTicketsByIds(
        string storeId,
        IEnumerable<string> ticketIds,
        CancellationToken cancellationToken = default)
    {
        // Blank ids are dropped and case-insensitive duplicates collapse to one, so an input of
        // only blanks returns an empty list without opening a context.
        var ids = ticketIds.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0) return Array.Empty<IssuedTicket>();
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        var payloads = new List<string>();
        // Ids are queried in chunks of 500 so each IN list stays bounded; 1200 ids become three
        // queries of 500, 500 and 200.
        foreach (var chunk in ids.Chunk(500))
            payloads.AddRange(await db.Tickets.AsNoTracking()
                .Where(value => value.StoreId == storeId && chunk.Contains(value.Id))
                .Select(value => value.Payload).ToListAsync(cancellationToken));
        // Chunks return rows in no shared order, so the combined list is sorted in memory by issue
        // time and then by ordinal id.
        return DeserializeMany<IssuedTicket>(payloads).OrderBy(value => value.IssuedAt).ThenBy(value => value.Id, StringComparer.Ordinal).ToList();
    }

    public async Task<int> InsertTicketsIfMissing(
        string storeId,
        IEnumerable<IssuedTicket> tickets,
        CancellationToken cancellationToken = default)
    {
        // Tickets are inserted one at a time, each in its own context, and the count covers only
        // new rows; three tickets with one already stored yield 2.
        var inserted = 0;
        foreach (var ticket in tickets)
        {
            if (await TryInsertTicket(storeId, ticket, cancellationToken)) inserted++;
        }
        return inserted;
    }

    public async Task<bool> UpdateTicketByCodeHash(
        string storeId,
        string codeHash,
        Func<IssuedTicket, bool> mutation,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        // The transaction is null on non-relational providers, so every use below checks it first.
        var transaction = await BeginSerializable(db, cancellationToken);
        try
        {
            // Up to three attempts; each one re-reads the row so the mutation sees current data.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var ticketRecord = await db.Tickets.FirstOrDefaultAsync(
                        value => value.StoreId == storeId && value.CodeHash == codeHash,
                        cancellationToken);
                    if (ticketRecord is null) return false;
                    var ticket = Deserialize<IssuedTicket>(ticketRecord.Payload);
                    if (ticket is null) return false;
                    // When the mutation returns false there is nothing to save, so true is
                    // returned and the uncommitted transaction is disposed in the finally block.
                    if (!mutation(ticket)) return true;
                    // The mutated ticket is written back through ApplyTicket so the query columns
                    // stay in step with the new payload.
                    ApplyTicket(ticketRecord, ticket);
                    await db.SaveChangesAsync(cancellationToken);
                    if (transaction is not null) await transaction.CommitAsync(cancellationToken);
                    return true;
                }
                catch (DbUpdateException exception) when (IsUniqueViolation(exception))
                {
                    if (transaction is not null) await transaction.RollbackAsync(cancellationToken);
                    // A unique-key violation is not retried; the change is rolled back and false
                    // is returned.
                    return false;
                }
                catch (Exception exception) when (IsSerializationFailure(exception))
                {
                    if (transaction is not null) await transaction.RollbackAsync(cancellationToken);
                    if (attempt == 2) return false;
                    // Clearing the change tracker discards the stale entity, so the next attempt
                    // loads the row fresh inside a new serializable transaction.
                    db.ChangeTracker.Clear();
                    if (transaction is not null)
                    {
                        await transaction.DisposeAsync();
                        transaction = await BeginSerializable(db, cancellationToken);
                    }
                }
            }
            return false;
        }
        finally
        {
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }

    public async Task<EventTicketAdmissionPage> PageAdmissions(
        string storeId,
        EventTicketAdmissionQuery? request,
        CancellationToken cancellationToken = default)
    {
        request ??= new EventTicketAdmissionQuery();
        // A page size outside the allowed set falls back to 25.
        var pageSize = EventTicketOrderQueryService.AllowedPageSizes.Contains(request.AdmissionPageSize)
            ? request.AdmissionPageSize : 25;
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        var query = db.Tickets.AsNoTracking().Where(value => value.StoreId == storeId);
        var totalItems = await query.CountAsync(cancellationToken);
        // With no tickets there is still one page. With 51 tickets at 25 per page there are
        // ceil(2.04) = 3 pages.
        var totalPages = Math.Max(1, (int)Math.Ceiling(totalItems / (double)pageSize));
        // A requested page of 5 with 3 pages is clamped to 3, which skips 50 rows and returns 1.
        var page = Math.Clamp(request.AdmissionPage, 1, totalPages);
        // Recent activity comes first, using the LastActivityAt column that ApplyTicket fills; the
        // id tie-break keeps the order of the pages stable.
        var payloads = await query.OrderByDescending(value => value.LastActivityAt).ThenByDescending(value => value.Id)
            .Skip((page - 1) * pageSize).Take(pageSize).Select(value => value.Payload).ToListAsync(cancellationToken);
        return new EventTicketAdmissionPage
        {
            Items = DeserializeMany<IssuedTicket>(payloads), Page = page, PageSize = pageSize,
            TotalItems = totalItems, TotalPages = totalPages
        };
    }

    public async Task<EventTicketDashboardStats> GetDashboardStats(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        // Every order, line and ticket for the store is loaded into memory, and all statistics are
        // computed there.
        var orders = (await db.Orders.AsNoTracking().Where(value => value.StoreId == storeId).ToListAsync(cancellationToken))
            .Select(value => DeserializeOrder(value.Payload, value.Status, value.InvoiceId!))
            .Where(value => value is not null).Cast<TicketOrder>().ToList();
        var lines = await db.OrderLines.AsNoTracking().Where(value => value.StoreId == storeId).OrderBy(value => value.Position).ToListAsync(cancellationToken);
        var tickets = await db.Tickets.AsNoTracking().Where(value => value.StoreId == storeId).Select(value => value.Payload).ToListAsync(cancellationToken);
        var issued = DeserializeMany<IssuedTicket>(tickets);
        var lineGroups = lines.GroupBy(value => value.OrderId).ToDictionary(value => value.Key, value => value.Select(line => TicketCheckoutService.ToOrderLine(line.TicketTypeId, line.Quantity, line.UnitPrice)).ToList(), StringComparer.Ordinal);
        // Each order goes through SyncTotals with its own lines, or with null when it has no
        // stored lines.
        orders = orders.Select(order => SyncTotals(order, lineGroups.GetValueOrDefault(order.Id))).ToList();
        // Each event id takes its name from the first row returned; the query has no ordering, so
        // differing names across orders pick one arbitrarily.
        var eventNames = (await db.Orders.AsNoTracking().Where(value => value.StoreId == storeId).Select(value => new { value.EventId, value.EventName })
            .ToListAsync(cancellationToken)).GroupBy(value => value.EventId, StringComparer.Ordinal)
            .ToDictionary(value => value.Key, value => value.First().EventName, StringComparer.Ordinal);
        return new EventTicketDashboardStats
        {
            OrderCount = orders.Count, TicketCount = issued.Count,
            RevenueTotal = orders.Sum(value => value.Total), PaidOrderCount = orders.Count(value => value.Status == TicketOrderStatus.Paid),
            PendingOrderCount = orders.Count(value => value.Status == TicketOrderStatus.Pending),
            FailedOrderCount = orders.Count(value => value.Status == TicketOrderStatus.Cancelled),
            CheckedInCount = issued.Count(EventTicketRepository.IsCurrentlyInside),
            EventSales = orders.Where(value => value.Status == TicketOrderStatus.Paid).GroupBy(value => value.EventId, StringComparer.Ordinal)
                .Select(value => new EventTicketSalesByEvent { EventId = value.Key, EventName = eventNames.GetValueOrDefault(value.Key), Revenue = value.Sum(order => order.Total), Tickets = issued.Count(ticket => ticket.EventId == value.Key) }).OrderByDescending(value => value.Revenue).ToList(),
            TicketTypeSales = lines.Where(value => orders.Any(order => order.Id == value.OrderId && order.Status == TicketOrderStatus.Paid)).GroupBy(value => value.TicketTypeId, StringComparer.OrdinalIgnoreCase)
                .Select(value => new EventTicketSalesByTicketType { TicketTypeId = value.Key, Sold = value.Sum(line => line.Quantity) }).OrderByDescending(value => value.Sold).ToList()
        };
    }

    private async Task<bool> TryInsertTicket(string storeId, IssuedTicket ticket, CancellationToken cancellationToken)
    {
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        // The id is trimmed and cut to 40 characters, so a 45-character id is stored under its
        // first 40.
        var record = new IssuedEventTicketData { StoreId = storeId, Id = Normalize(ticket.Id, 40)! };
        ApplyTicket(record, ticket);
        db.Tickets.Add(record);
        // Each call uses its own context, so a failed Add never lingers in a context that is
        // shared with other inserts.
        try { await db.SaveChangesAsync(cancellationToken); return true; }
        catch (DbUpdateException exception) when (IsUniqueViolation(exception)) { db.ChangeTracker.Clear(); return false; }
    }

    private static void ApplyOrder(EventTicketOrderData record, TicketOrder order, string eventName = null)
    {
        record.EventId = order.EventId;
        // A blank eventName keeps the stored name. The line below then copies the record's name
        // back into the order so the payload serialized later carries it.
        if (!string.IsNullOrWhiteSpace(eventName)) record.EventName = eventName.Trim();
        order.EventName = record.EventName;
        record.InvoiceId = order.InvoiceId;
        record.Status = order.Status.ToString();
        record.CreatedAt = order.CreatedAt;
        record.ReservationExpiresAt = order.ReservationExpiresAt;
        record.BuyerEmail = NormalizeEmail(order.BuyerEmail);
        record.Total = order.Total;
        record.DeliverySent = order.DeliverySent;
        record.DeliveryNextAttemptAt = order.DeliveryNextAttemptAt;
        // The search text joins the non-blank ids, names and emails, including each attendee's
        // names and email, with spaces and lowercases them; a null attendee list counts as empty.
        record.SearchText = string.Join(' ', new[] { order.Id, order.InvoiceId, order.BuyerName, order.BuyerEmail, order.EventId, record.EventName }
            .Concat((order.Attendees ?? new List<TicketAttendee>()).SelectMany(value => new[] { value.FirstName, value.LastName, value.Email }))
            .Where(value => !string.IsNullOrWhiteSpace(value))).ToLowerInvariant();
        record.Payload = Serialize(order);
        // The line rows are rebuilt from scratch, and Position is the index in the resolved line
        // list.
        record.Lines = TicketCheckoutService.ResolveStoredLines(order).Select((line, position) => new EventTicketOrderLineData
        {
            StoreId = record.StoreId, OrderId = record.Id, Position = position, EventId = order.EventId,
            TicketTypeId = line.TicketTypeId, Quantity = line.Quantity, UnitPrice = line.UnitPrice
        }).ToList();
    }

    private static void ApplyTicket(IssuedEventTicketData record, IssuedTicket ticket)
    {
        record.EventId = ticket.EventId;
        record.TicketTypeId = ticket.TicketTypeId;
        record.OrderId = ticket.OrderId;
        record.CodeHash = ticket.CodeHash;
        record.IssuedAt = ticket.IssuedAt;
        // LastActivityAt, IsInside and EntranceCount are derived from the ticket so that paging
        // and filtering can use columns instead of the payload.
        record.LastActivityAt = LastActivity(ticket);
        record.IsInside = EventTicketRepository.IsCurrentlyInside(ticket);
        record.EntranceCount = EventTicketRepository.EffectiveEntranceCount(ticket);
        record.SearchText = $"{ticket.Id} {ticket.OrderId} {ticket.AttendeeName} {ticket.AttendeeEmail}".ToLowerInvariant();
        record.Payload = Serialize(ticket);
    }

    private static TicketOrder? DeserializeOrder(string payload, string status, string invoiceId)
    {
        var order = Deserialize<TicketOrder>(payload);
        if (order is null) return null;
        // A status column that parses, ignoring case, overrides the status in the payload;
        // otherwise the payload's status stays. The invoice id always comes from the column.
        if (Enum.TryParse<TicketOrderStatus>(status, true, out var value)) order.Status = value;
        order.InvoiceId = invoiceId;
        return order;
    }

    private static DateTimeOffset LastActivity(IssuedTicket ticket)
    {
        // The result is the latest of the issue time and any check-in, check-out or ID-check time
        // present. With issue 10:00, check-in 12:00 and check-out 11:00 it is 12:00.
        var value = ticket.IssuedAt;
        if (ticket.CheckedInAt is { } inAt && inAt > value) value = inAt;
        if (ticket.CheckedOutAt is { } outAt && outAt > value) value = outAt;
        if (ticket.LastIdCheckedAt is { } idAt && idAt > value) value = idAt;
        return value;
    }

    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);
    /// <summary>
    /// A blank payload yields default, which is null for reference types; malformed JSON throws a
    /// JsonException.
    /// </summary>
    private static T? Deserialize<T>(string payload) => string.IsNullOrWhiteSpace(payload) ? default : JsonSerializer.Deserialize<T>(payload, JsonOptions);
    private static IReadOnlyList<T> DeserializeMany<T>(IEnumerable<string> payloads) => payloads.Select(Deserialize<T>).Where(value => value is not null).Cast<T>().ToList();
    private static string? Normalize(string? value, int maximum)
    {
        value = value?.Trim();
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The value is trimmed first, then a blank becomes null and a longer value is cut to the
        // maximum length.
        return value.Length <= maximum ? value : value[..maximum];
    }
    private static string? NormalizeEmail(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
    /// <summary>
    /// Only the direct inner exception is checked for PostgreSQL's unique_violation state 23505.
    /// </summary>
    private static bool IsUniqueViolation(DbUpdateException exception) => exception.InnerException is PostgresException { SqlState: "23505" };
    private static bool IsSerializationFailure(Exception exception)
    {
        // The whole inner-exception chain is walked looking for PostgreSQL's serialization_failure
        // state 40001, since the provider may wrap it at any depth.
        for (var value = exception; value is not null; value = value.InnerException)
            if (value is PostgresException { SqlState: "40001" }) return true;
        return false;
    }
    private static async Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction?> BeginSerializable(
        EventTicketsDbContext db,
        CancellationToken cancellationToken)
    {
        // Non-relational providers get no transaction, and callers then run without one.
        if (!db.Database.IsRelational()) return null;
        return await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
    }
}
