/*
 * Holds the row shapes that EventTicketsDbContext maps to the Orders and OrderLines tables. Each
 * line belongs to its order through the shared StoreId plus OrderId, which match the order's
 * StoreId and Id.
 */
#nullable enable
namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

/// <summary>
/// Dedicated EF Core projection for reservations and paid orders. The JSON snapshot remains authoritative for the full order shape.
/// </summary>
public sealed class EventTicketOrderData
{
    public string StoreId { get; set; } = "";
    public string Id { get; set; } = "";
    public string EventId { get; set; } = "";
    public string? EventName { get; set; }
    public string? InvoiceId { get; set; }
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ReservationExpiresAt { get; set; }
    public string? BuyerEmail { get; set; }
    public decimal Total { get; set; }
    public string SearchText { get; set; } = "";
    /// <summary>
    /// Loaded from the OrderLines rows whose StoreId and OrderId match this order's StoreId and Id.
    /// Deleting the order also deletes these rows.
    /// </summary>
    public List<EventTicketOrderLineData> Lines { get; set; } = [];
    public string? InvoiceCreationToken { get; set; }
    public DateTimeOffset? InvoiceCreationExpiresAt { get; set; }
    public string? FulfillmentToken { get; set; }
    public DateTimeOffset? FulfillmentExpiresAt { get; set; }
    public DateTimeOffset? FulfillmentRecoveryCheckedAt { get; set; }
    public bool DeliverySent { get; set; }
    public DateTimeOffset? DeliveryNextAttemptAt { get; set; }
    public string? DeliveryToken { get; set; }
    public DateTimeOffset? DeliveryTokenExpiresAt { get; set; }
    public string Payload { get; set; } = "";
    /// <summary>
    /// Configured as a concurrency token, so a save fails when the stored Version no longer matches
    /// the value that was loaded.
    /// </summary>
    public long Version { get; set; }
}

public sealed class EventTicketOrderLineData
{
    public string StoreId { get; set; } = "";
    public string OrderId { get; set; } = "";
    /// <summary>
    /// Forms part of the line key together with StoreId and OrderId, so two lines of one order
    /// cannot share a position.
    /// </summary>
    public int Position { get; set; }
    public string EventId { get; set; } = "";
    public string TicketTypeId { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
