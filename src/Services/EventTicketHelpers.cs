using System.Globalization;
using BTCPayServer.Plugins.TalleTo.EventTickets.Attendance;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Services;

public static class EventTicketRepository
{
    /// <summary>
    /// A checked-in ticket is inside until it is checked out after its last check-in.
    /// </summary>
    public static bool IsCurrentlyInside(IssuedTicket ticket) =>
        ticket.Status == TicketStatus.CheckedIn && !(ticket.CheckedOutAt > ticket.CheckedInAt);

    /// <summary>
    /// Tickets checked in before entrances were counted count as one entrance.
    /// </summary>
    public static long EffectiveEntranceCount(IssuedTicket ticket) =>
        Math.Max(ticket.EntranceCount, ticket.Status == TicketStatus.CheckedIn || ticket.CheckedInAt is not null ? 1 : 0);
}

public static class EventTicketOrderQueryService
{
    public static readonly int[] AllowedPageSizes = [10, 25, 50, 100];
}

public static class EventTicketProcessor
{
    /// <summary>
    /// How long a created invoice holds the order's seats.
    /// </summary>
    public static readonly TimeSpan PaymentDeadline = TimeSpan.FromMinutes(15);
}

public static class TicketEventService
{
    /// <summary>
    /// The event id in the editor's route for an event not yet saved.
    /// </summary>
    public const string NewEventId = "new";
}

public static class EventTicketsViewModelExtensions
{
    public const string BTCPayAdminLayoutPath = "/Views/Shared/_Layout.cshtml";
}

public static class TicketPublicUrl
{
    /// <summary>
    /// The scanner page's path: from the root of the store's mapped domain, or under the store.
    /// </summary>
    public static string ScannerPath(bool mappedDomain, string storeId, string eventSlug, string scannerToken)
    {
        var path = $"/events/{Uri.EscapeDataString(eventSlug ?? "")}/scanner/{Uri.EscapeDataString(scannerToken ?? "")}";
        return mappedDomain ? path : $"/stores/{Uri.EscapeDataString(storeId ?? "")}{path}";
    }

    public static string ToAbsoluteHttpUrl(string path, string scheme, string host) =>
        string.IsNullOrEmpty(path) || string.IsNullOrEmpty(host) ? null : $"{scheme}://{host}{path}";
}

public static class TicketCurrencyFormatter
{
    public static string Format(decimal amount, string currency) =>
        string.Create(CultureInfo.InvariantCulture, $"{amount:#,0.00######} {currency?.ToUpperInvariant()}").Trim();
}

public static class TicketAnalytics
{
    public static readonly string[] GoogleScriptSources = ["https://www.googletagmanager.com"];
    public static readonly string[] GoogleConnectSources =
        ["https://www.google-analytics.com", "https://*.google-analytics.com", "https://www.googletagmanager.com"];
}

public enum TicketRateLimitScope
{
    Reservation,
    Invoice
}

public enum EventTicketCheckInWindowState
{
    Closed,
    Open,
    OpenWithoutSaleCutoff
}

public enum TicketEventCapacityStatus
{
    Unlimited,
    Available,
    Full
}
