using BTCPayServer.Plugins.TalleTo.EventTickets.Models;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;
/// <summary>
/// Record equality compares Status and Order; Order uses TicketOrder's own Equals.
/// </summary>
public sealed record ProcessingReservationResult(
    ProcessingReservationStatus Status,
    TicketOrder Order);
