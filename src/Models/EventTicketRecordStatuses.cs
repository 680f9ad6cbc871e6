namespace BTCPayServer.Plugins.TalleTo.EventTickets.Models;

public enum InvoiceCreationClaimStatus
{
    Unavailable,
    InProgress,
    Acquired,
    ExistingInvoice
}

public enum FulfillmentClaimStatus
{
    Unavailable,
    InProgress,
    Acquired,
    AlreadyFulfilled
}

public enum DeliveryClaimStatus
{
    Unavailable,
    InProgress,
    Acquired,
    AlreadyDelivered
}

public enum ProcessingReservationStatus
{
    Unavailable,
    Held,
    /// <summary>
    /// Held again after its original hold lapsed and a fresh capacity check passed.
    /// </summary>
    HeldAfterCapacityCheck,
    ManualReview
}
