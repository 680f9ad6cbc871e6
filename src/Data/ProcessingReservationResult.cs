/*
 * Describes the outcome of reserving a ticket order for processing as a status paired with an
 * optional order.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;
public sealed record ProcessingReservationResult(
    ProcessingReservationStatus Status,
    TicketOrder Order = null)
{
    /// <summary>
    /// These shared instances leave Order null; record equality compares Status and Order, so any
    /// result with an order attached never equals them.
    /// </summary>
    public static readonly ProcessingReservationResult NotReserved = new(ProcessingReservationStatus.Unavailable);
    public static readonly ProcessingReservationResult ReservedOriginalHold = new(ProcessingReservationStatus.Held);
    public static readonly ProcessingReservationResult ReservedAfterCapacityCheck = new(ProcessingReservationStatus.HeldAfterCapacityCheck);
}
