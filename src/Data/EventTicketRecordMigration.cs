/*
 * Moves each store's legacy orders and issued tickets out of store settings into the records
 * store, at most once per store and kind. EnsureOrders and EnsureTickets each hand a migration
 * delegate to Ensure. Ensure serializes work per store with a semaphore, skips kinds already
 * marked done in memory or in the persisted state setting, runs the delegate, then persists and
 * caches the marker. Each delegate ends by overwriting its legacy setting with an empty
 * collection, so a repeated run finds nothing left to import.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using BTCPayServer.Services.Stores;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

// SECURITY: Importing legacy order credentials unchanged preserves the scoped
// viewing URLs that buyers obtained before records storage.
public sealed class EventTicketRecordMigrationService
{
    /// <summary>
    /// Settings key of the per-store EventTicketRecordMigrationState; markers in it are matched
    /// ordinally, so "Orders" and "orders" count as different markers.
    /// </summary>
    public const string StateKey = "TalleTo.EventTickets.RecordMigration";
    private const string OrdersMarker = "Orders";
    private const string TicketsMarker = "Tickets";

    private readonly StoreRepository _stores;
    private readonly EventTicketRecordStore _records;
    private readonly TicketCheckoutService _checkout;
    /// <summary>
    /// One gate per store id, shared by both markers, so the orders and tickets migrations of one
    /// store never overlap; keys ignore case, so "ABC" and "abc" share a gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set of "storeId:marker" keys (the byte value is ignored) that lets later calls
    /// return without locking or reading settings; it lasts as long as this service instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _completed =
        new(StringComparer.OrdinalIgnoreCase);

    public EventTicketRecordMigrationService(
        StoreRepository stores,
        EventTicketRecordStore records,
        TicketCheckoutService checkout)
    {
        _stores = stores;
        _records = records;
        _checkout = checkout;
    }

    public Task EnsureOrders(string storeId) => Ensure(storeId, OrdersMarker, async () =>
    {
        var legacy = await _stores.GetSettingAsync<TicketOrderCollection>(
            storeId, "TalleTo.EventTickets.Orders") ?? new TicketOrderCollection();
        var events = await _stores.GetSettingAsync<TicketEventCollection>(
            storeId, "TalleTo.EventTickets.Events") ?? new TicketEventCollection();
        // Event id to name lookup used to store a name beside each order; ToDictionary throws if
        // two events have ids equal under case-insensitive comparison.
        var names = events.Events.ToDictionary(
            value => value.Id,
            value => value.Name,
            StringComparer.OrdinalIgnoreCase);

        foreach (var order in legacy.Orders.Values)
        {
            // An order missing either the hash or the protected token gets fresh credentials
            // before insert, while orders that have both keep them unchanged.
            if (string.IsNullOrWhiteSpace(order.PublicAccessTokenHash)
                || string.IsNullOrWhiteSpace(order.ProtectedPublicAccessToken))
            {
                // A credential-free legacy order cannot support future scoped views.
                _checkout.CreateAccessToken(order);
            }

            // GetValueOrDefault yields a null name when the order's event no longer exists in the
            // events setting.
            await _records.TryInsertOrder(
                storeId,
                order,
                names.GetValueOrDefault(order.EventId));
        }

        // Keeping a copy of orders in StoreData after their indexed row exists
        // would leave obsolete refund credentials and personal data on disk.
        await _stores.UpdateSetting(
            storeId,
            "TalleTo.EventTickets.Orders",
            new TicketOrderCollection());
    });

    public Task EnsureTickets(string storeId) => Ensure(storeId, TicketsMarker, async () =>
    {
        var legacy = await _stores.GetSettingAsync<IssuedTicketCollection>(
            storeId, "TalleTo.EventTickets.Tickets")
            ?? new IssuedTicketCollection();
        // All legacy tickets go to the records store in one call, before the setting is cleared.
        await _records.InsertTicketsIfMissing(storeId, legacy.Tickets.Values);
        await _stores.UpdateSetting(
            storeId,
            "TalleTo.EventTickets.Tickets",
            new IssuedTicketCollection());
    });

    private async Task Ensure(string storeId, string marker, Func<Task> migrate)
    {
        // Each independent IHostedService instance starts concurrently.
        // Remember a successful marker locally; never remember a failure, so a
        // transient database error remains retryable without restarting TalleTo.
        var completionKey = $"{storeId}:{marker}";
        // Lock-free fast path for markers this instance has already seen complete.
        if (_completed.ContainsKey(completionKey))
            return;

        var gate = _locks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            // Checked again after the wait, because another caller may have finished this marker
            // while this one was blocked.
            if (_completed.ContainsKey(completionKey))
                return;
            var state = await _stores.GetSettingAsync<EventTicketRecordMigrationState>(
                storeId, StateKey) ?? new EventTicketRecordMigrationState();
            if (state.Completed.Contains(marker, StringComparer.Ordinal))
            {
                _completed[completionKey] = 0;
                return;
            }

            // If migrate throws, nothing is persisted or cached and the exception propagates after
            // the gate is released, so the next call retries the whole delegate.
            await migrate();
            // The marker is saved only after migrate returns; if the process stops in between, the
            // rerun reads an already-emptied legacy setting and imports nothing.
            state.Completed.Add(marker);
            await _stores.UpdateSetting(storeId, StateKey, state);
            _completed[completionKey] = 0;
        }
        finally
        {
            gate.Release();
        }
    }
}

/// <summary>
/// Persisted per store under StateKey; Completed lists the markers whose migration finished.
/// </summary>
public sealed class EventTicketRecordMigrationState
{
    public List<string> Completed { get; set; } = [];
}
