namespace BTCPayServer.Plugins.TalleTo.EventTickets.Attendance;

/// <summary>
/// One row of the check-in log; a ticket is checked in once.
/// </summary>
public sealed class EventTicketCheckInData
{
    public string StoreId { get; set; } = "";
    public string Id { get; set; } = "";
    public string OrderId { get; set; } = "";
    public string TicketId { get; set; } = "";
    public DateTimeOffset CheckedInAt { get; set; }
}

public enum TicketStatus
{
    Valid,
    CheckedIn
}
