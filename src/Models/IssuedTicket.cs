/*
 * One issued ticket with its attendance fields. The collection type is the shape of the legacy
 * tickets setting, which the migration copies into the tables and then empties.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Attendance;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Models;

public sealed class IssuedTicket
{
    public string Id { get; set; }
    public string StoreId { get; set; }
    public string OrderId { get; set; }
    public string EventId { get; set; }
    public string EventName { get; set; }
    public string TicketTypeId { get; set; }
    public string CodeHash { get; set; }
    public string FulfillmentSignature { get; set; }
    public string AttendeeName { get; set; }
    public string AttendeeEmail { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public TicketStatus Status { get; set; }
    public DateTimeOffset? CheckedInAt { get; set; }
    public DateTimeOffset? CheckedOutAt { get; set; }
    public DateTimeOffset? LastIdCheckedAt { get; set; }
    /// <summary>
    /// A ticket with a count above zero is counted as entered on the dashboard.
    /// </summary>
    public long EntranceCount { get; set; }
}

/// <summary>
/// The legacy per-store tickets setting, keyed by ticket id.
/// </summary>
public sealed class IssuedTicketCollection
{
    public Dictionary<string, IssuedTicket> Tickets { get; set; } = new();
}
