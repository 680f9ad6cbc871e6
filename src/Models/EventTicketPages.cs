/*
 * Filter, page and statistics shapes for the event-ticket order and admission lists and for the
 * dashboard. EventTicketOrderPage holds one page of orders with the event summaries they need. It
 * derives a clamped page number and the first and last order numbers shown on that page.
 */
namespace BTCPayServer.Plugins.TalleTo.EventTickets.Models;

/// <summary>
/// Order filters; the Order* names are those the dashboard's form and links send.
/// </summary>
public sealed class EventTicketOrderQuery
{
    /// <summary>
    /// These properties are bound from the dashboard's query string. The tests send them in varying
    /// case, such as orderStatus and OrderEventId.
    /// </summary>
    public string OrderSearch { get; set; }
    public string OrderEventId { get; set; }
    public string OrderStatus { get; set; }
    /// <summary>
    /// The page starts at 1 and the page size defaults to 25 when the request names neither.
    /// </summary>
    public int OrderPage { get; set; } = 1;
    public int OrderPageSize { get; set; } = 25;
    public string EventName { get; set; }
    public IReadOnlyCollection<TicketOrderStatus> Statuses { get; set; }
    public DateTimeOffset? FromCreatedAt { get; set; }
    public DateTimeOffset? ToCreatedAt { get; set; }
}

public sealed class EventTicketOrderPage
{
    public EventTicketOrderPage()
    {
    }

    public EventTicketOrderPage(IReadOnlyList<TicketOrder> orders, IReadOnlyDictionary<string, TicketEventOrderSummary> summaries, int totalCount, int page, int totalPages)
    {
        Orders = orders;
        Summaries = summaries;
        TotalCount = totalCount;
        Page = page;
        TotalPages = totalPages;
    }

    /// <summary>
    /// Both collections start empty, so a page built with the parameterless constructor renders as
    /// an empty list.
    /// </summary>
    public IReadOnlyList<TicketOrder> Orders { get; set; } = [];
    public IReadOnlyDictionary<string, TicketEventOrderSummary> Summaries { get; set; } = new Dictionary<string, TicketEventOrderSummary>();
    public string Search { get; set; }
    public string EventId { get; set; }
    public TicketOrderStatus? Status { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;
    public int TotalCount { get; set; }
    public int TotalPages { get; set; } = 1;
    /// <summary>
    /// The page is clamped into 1 to TotalPages, and TotalPages is taken as at least 1. For
    /// example, Page 3 with TotalPages 1 gives 1, and Page 0 gives 1.
    /// </summary>
    public int SafePage => Math.Clamp(Page, 1, Math.Max(1, TotalPages));
    /// <summary>
    /// Any non-null filter counts, including an empty string.
    /// </summary>
    public bool IsFiltered => Search is not null || EventId is not null || Status is not null;
    /// <summary>
    /// HasNext uses the clamped page, so an out-of-range page never offers a next link.
    /// </summary>
    public bool HasNext => SafePage < TotalPages;
    /// <summary>
    /// With SafePage 2, PageSize 25 and 10 orders, the first number is 26 and the last is 35. An
    /// empty page gives 0 and 0.
    /// </summary>
    public int FirstVisibleNumber => Orders.Count == 0 ? 0 : (SafePage - 1) * PageSize + 1;
    public int LastVisibleNumber => FirstVisibleNumber + Orders.Count - (Orders.Count == 0 ? 0 : 1);
}

/// <summary>
/// What an order list needs to know of an event at the time it was read.
/// </summary>
public sealed record TicketEventOrderSummary(string EventId, string Name, bool CanStartCheckout);

public sealed class EventTicketAdmissionQuery
{
    public int AdmissionPage { get; set; } = 1;
    public int AdmissionPageSize { get; set; } = 25;
}

public sealed class EventTicketAdmissionPage
{
    public IReadOnlyList<IssuedTicket> Items { get; set; } = [];
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalItems { get; set; }
    public int TotalPages { get; set; }
}

public sealed class EventTicketDashboardStats
{
    public int OrderCount { get; set; }
    public int TicketCount { get; set; }
    public decimal RevenueTotal { get; set; }
    public int PaidOrderCount { get; set; }
    public int PendingOrderCount { get; set; }
    public int FailedOrderCount { get; set; }
    public int CheckedInCount { get; set; }
    public List<EventTicketSalesByEvent> EventSales { get; set; } = [];
    public List<EventTicketSalesByTicketType> TicketTypeSales { get; set; } = [];
    public int TotalTickets { get; set; }
    public int InsideTickets { get; set; }
    public long TotalEntrances { get; set; }
    /// <summary>
    /// Seats per event. The dashboard shows these as each event's Issued figure.
    /// </summary>
    public Dictionary<string, int> SoldByEvent { get; set; } = new();
}

public sealed class EventTicketSalesByEvent
{
    public string EventId { get; set; }
    public string EventName { get; set; }
    public decimal Revenue { get; set; }
    public int Tickets { get; set; }
}

public sealed class EventTicketSalesByTicketType
{
    public string TicketTypeId { get; set; }
    public int Sold { get; set; }
}

/// <summary>
/// Sold and Pending are seat totals, Cancelled and ManualReview are order counts, and Entered is
/// the number of tickets with at least one entrance.
/// </summary>
public sealed record EventTicketEventCounts(string EventId, int Sold, int Pending, int Cancelled, int ManualReview, int Entered);
