#nullable enable
namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

/// <summary>
/// Issued tickets are stored independently of events and orders. Table-specific indexes serve door-scan
/// queries without scanning the JSON payload or pages of every event's orders.
/// </summary>
public sealed class IssuedEventTicketData
{
    public string StoreId { get; set; } = "";
    public string Id { get; set; } = "";
    public string EventId { get; set; } = "";
    public string TicketTypeId { get; set; } = "";
    /// <summary>
    /// No foreign key, so deleting the order leaves this ticket in place.
    /// </summary>
    public string OrderId { get; set; } = "";
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset LastActivityAt { get; set; }
    /// <summary>
    /// Unique per store and used for scan lookups, so no two tickets in a store share one hash.
    /// </summary>
    public string CodeHash { get; set; } = "";
    public bool IsInside { get; set; }
    public long EntranceCount { get; set; }
    public string SearchText { get; set; } = "";
    public string Payload { get; set; } = "";
    public long Version { get; set; }
}
