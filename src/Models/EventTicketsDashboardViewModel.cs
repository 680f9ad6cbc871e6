/*
 * Holds everything the events dashboard renders. Index fills one entry in each per-event
 * dictionary for every event in Events, keyed by that event's own Id. The dictionaries use the
 * default comparer, so a lookup must use the same spelling as that Id.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Models;

public sealed class EventTicketsDashboardViewModel
{
    public string StoreId { get; set; }
    public string Query { get; set; }
    public bool ShowArchived { get; set; }
    public bool EventsEnabled { get; set; }
    public string MappedBaseUrl { get; set; }
    public bool CanRotateScannerTokens { get; set; }
    public List<TicketEvent> Events { get; set; } = [];
    /// <summary>
    /// new() gives an ordinal, case-sensitive dictionary. This is unlike the case-insensitive
    /// matching used when counting.
    /// </summary>
    public Dictionary<string, EventTicketCounter> Counters { get; set; } = new();
    public Dictionary<string, int> CheckedInTicketCounts { get; set; } = new();
    public Dictionary<string, int> ManualReviewOrderCounts { get; set; } = new();
    public Dictionary<string, EventTicketCheckInWindow> CheckInWindows { get; set; } = new();
    public Dictionary<string, string> ScannerAccessTokens { get; set; } = new();
    public EventTicketSettlement Settlement { get; set; } = new();
    public EventTicketOrderPage Orders { get; set; } = new();
}

public sealed class EventTicketCounter
{
    public int Issued { get; set; }
    /// <summary>
    /// Index sets this to the same number as Pending.
    /// </summary>
    public int Reserved { get; set; }
    /// <summary>
    /// Null means the event has no capacity, so no limit is shown.
    /// </summary>
    public int? Available { get; set; }
    public int Sold { get; set; }
    public int Pending { get; set; }
    public int Cancelled { get; set; }
}

public sealed record EventTicketCheckInWindow(EventTicketCheckInWindowState State);

/// <summary>
/// Store settlement figures; nothing in this program computes them, so they stay empty.
/// </summary>
public sealed class EventTicketSettlement
{
    public Dictionary<string, int?> ManualReviewEventCounts { get; set; } = new();
}
