/*
 * Builds the store's event dashboard and rotates per-event scanner tokens. Index first runs the
 * legacy order and then the legacy ticket migration, so orders still held in store settings are in
 * the tables before any figures are read. It then loads the event list and store settings and
 * fills each event's counters, check-in window and scanner token into dictionaries keyed by event
 * id. RotateScanner rewrites the whole events setting with one event's new token and redirects
 * back to Index.
 */
using System.Security.Cryptography;
using BTCPayServer.Plugins.TalleTo.EventTickets.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using BTCPayServer.Services.Stores;
using Microsoft.AspNetCore.Mvc;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Controllers;

/// <summary>
/// The store's events and orders dashboard.
/// </summary>
[Route("plugins/{storeId}/eventtickets")]
public sealed class EventTicketsController(
    StoreRepository stores,
    EventTicketRecordStore records,
    EventTicketRecordMigrationService migration) : Controller
{
    private const string EventsSetting = "TalleTo.EventTickets.Events";
    private const string SettingsSetting = "TalleTo.EventTickets.Settings";

    [HttpGet("")]
    public async Task<IActionResult> Index(string storeId, string q, bool showArchived, [FromQuery] EventTicketOrderQuery orderQuery, CancellationToken cancellationToken)
    {
        // The migrations must run before the record-store reads below, or an order still held only
        // in the legacy setting would be missing from the counts and from the order list.
        await migration.EnsureOrders(storeId);
        await migration.EnsureTickets(storeId);
        var events = (await stores.GetSettingAsync<TicketEventCollection>(storeId, EventsSetting) ?? new TicketEventCollection()).Events;
        var settings = await stores.GetSettingAsync<StoreSettings>(storeId, SettingsSetting) ?? new StoreSettings();
        var now = DateTimeOffset.UtcNow;
        var issued = (await records.GetDashboardStatsAsync(storeId, cancellationToken)).SoldByEvent;
        // Keys are matched without case, so an event with id "e1" still finds counts returned
        // under "E1". GetEventCountsAsync already removes ids that differ only in case, so
        // ToDictionary meets no duplicate key.
        var counts = (await records.GetEventCountsAsync(storeId, now, cancellationToken)).ToDictionary(value => value.EventId, StringComparer.OrdinalIgnoreCase);
        var model = new EventTicketsDashboardViewModel
        {
            StoreId = storeId,
            Query = q,
            ShowArchived = showArchived,
            EventsEnabled = settings.EventsEnabled,
            MappedBaseUrl = settings.MappedBaseUrl,
            CanRotateScannerTokens = true,
            Events = events,
            Orders = await records.GetOrderPageAsync(storeId, orderQuery, events, cancellationToken)
        };
        foreach (var item in events)
        {
            // An event with no orders and no entered tickets gets all-zero counts.
            var count = counts.GetValueOrDefault(item.Id) ?? new EventTicketEventCounts(item.Id, 0, 0, 0, 0, 0);
            // Reserved takes the same value as Pending. Available subtracts paid and live pending
            // seats from capacity and never goes below zero. For example, capacity 5 with 1 sold
            // and 2 pending gives 2, while 3 sold and 3 pending gives 0. An event without capacity
            // gets null.
            model.Counters[item.Id] = new EventTicketCounter
            {
                Issued = issued.GetValueOrDefault(item.Id),
                Sold = count.Sold,
                Pending = count.Pending,
                Reserved = count.Pending,
                Cancelled = count.Cancelled,
                Available = item.Capacity is { } capacity ? Math.Max(0, capacity - count.Sold - count.Pending) : null
            };
            model.CheckedInTicketCounts[item.Id] = count.Entered;
            if (count.ManualReview > 0)
                model.ManualReviewOrderCounts[item.Id] = count.ManualReview;
            // The window is closed before the event starts and from its end time on. Between those
            // times it is open, and it is marked as having no sale cutoff when GetEventSaleEndsAt
            // gives null.
            model.CheckInWindows[item.Id] = new EventTicketCheckInWindow(
                item.EventStartsAt > now || item.EndsAt <= now ? EventTicketCheckInWindowState.Closed
                : TicketEventSalePolicy.GetEventSaleEndsAt(item) is null ? EventTicketCheckInWindowState.OpenWithoutSaleCutoff
                : EventTicketCheckInWindowState.Open);
            model.ScannerAccessTokens[item.Id] = item.ScannerToken;
        }
        return View(model);
    }

    /// <summary>
    /// Gives the event a new scanner token, so links holding the old one stop matching.
    /// </summary>
    [HttpPost("{eventId}/rotate-scanner")]
    public async Task<IActionResult> RotateScanner(string storeId, string eventId)
    {
        var events = await stores.GetSettingAsync<TicketEventCollection>(storeId, EventsSetting) ?? new TicketEventCollection();
        // The event id is matched without case, and an unknown id returns 404 before anything is
        // written.
        var item = events.Events.FirstOrDefault(value => string.Equals(value.Id, eventId, StringComparison.OrdinalIgnoreCase));
        if (item is null)
            return NotFound();
        // 24 random bytes give a token of 48 lowercase hex characters.
        item.ScannerToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        // The whole event collection is written back, so the other events keep the values that
        // were just read.
        await stores.UpdateSetting(storeId, EventsSetting, events);
        TempData["StatusMessage"] = $"The scanner link for {item.Name} was rotated.";
        return RedirectToAction(nameof(Index), new { storeId });
    }
}
