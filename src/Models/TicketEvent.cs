namespace BTCPayServer.Plugins.TalleTo.EventTickets.Models;

public sealed class TicketEvent
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Slug { get; set; }
    public TicketEventStatus Status { get; set; }
    public bool Published => Status == TicketEventStatus.Published;
    public string TimeZoneId { get; set; }
    public DateTimeOffset EventStartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    public DateTimeOffset? SaleOpensAt { get; set; }
    public DateTimeOffset? SaleEndsAt { get; set; }
    /// <summary>
    /// Seats for the whole event; null means unlimited.
    /// </summary>
    public int? Capacity { get; set; }
    public string Location { get; set; }
    public string VenueName { get; set; }
    public string FormattedAddress { get; set; }
    /// <summary>
    /// The secret in the event's scanner link.
    /// </summary>
    public string ScannerToken { get; set; }
    public List<TicketType> TicketTypes { get; set; } = [];
}

public sealed class TicketType
{
    public string Id { get; set; }
    public decimal Price { get; set; }
    /// <summary>
    /// Seats of this type; zero or below means unlimited.
    /// </summary>
    public int Capacity { get; set; }
    public int MaxPerOrder { get; set; }
}

public enum TicketEventStatus
{
    Draft,
    Published,
    Ended,
    Archived
}

/// <summary>
/// The store's events, kept in the store's TalleTo.EventTickets.Events setting.
/// </summary>
public sealed class TicketEventCollection
{
    public List<TicketEvent> Events { get; set; } = [];
}
