namespace BTCPayServer.Plugins.TalleTo.EventTickets.Models;

/// <summary>
/// A buyer's order for one event. The record store keeps it whole as the row's JSON payload.
/// </summary>
public sealed class TicketOrder
{
    public string Id { get; set; }
    public string StoreId { get; set; }
    public string EventId { get; set; }
    public string EventName { get; set; }
    public string InvoiceId { get; set; }
    public string PaymentId { get; set; }
    public TicketOrderStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ReservationExpiresAt { get; set; }
    public string BuyerName { get; set; }
    public string BuyerEmail { get; set; }
    public string Currency { get; set; }
    public decimal Total { get; set; }
    public List<TicketOrderLine> Lines { get; set; } = [];
    public List<TicketAttendee> Attendees { get; set; } = [];
    public List<string> TicketIds { get; set; } = [];
    public string PublicAccessTokenHash { get; set; }
    public string ProtectedPublicAccessToken { get; set; }
    public bool DeliverySent { get; set; }
    public DateTimeOffset? DeliveryNextAttemptAt { get; set; }
    public int DeliveryAttempts { get; set; }
    public DateTimeOffset? DeliveryLastAttemptedAt { get; set; }
    public DateTimeOffset? ManualReviewAt { get; set; }
    public TicketManualReviewReason? ManualReviewReason { get; set; }

    /// <summary>
    /// The order's total quantity over all its lines.
    /// </summary>
    public int Quantity => Lines?.Sum(line => line.Quantity) ?? 0;
}

public sealed class TicketOrderLine
{
    public string TicketTypeId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}

public sealed class TicketAttendee
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
}

/// <summary>
/// The statuses stored in the Status column.
/// </summary>
public enum TicketOrderStatus
{
    Pending,
    Paid,
    Cancelled,
    ManualReview
}

public enum TicketManualReviewReason
{
    AssociationConflict,
    InvalidTotal,
    CapacityUnavailableAfterPayment
}

/// <summary>
/// The legacy per-store orders setting, keyed by order id.
/// </summary>
public sealed class TicketOrderCollection
{
    public Dictionary<string, TicketOrder> Orders { get; set; } = new();
}
