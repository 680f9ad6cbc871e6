/*
 * Static policies decide whether an event accepts checkout, whether a pending order's reservation
 * may expire or still holds seats, and how event times map through the event's time zone; a
 * serializable type carries e-commerce analytics data. Every policy is a pure function of its
 * arguments and a caller-supplied current time, with no shared state. Time-zone lookups fall back
 * to UTC when the event's zone id cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Services;

public static class TicketEventSalePolicy
{
    /// <summary>
    /// Checks only publication and the event's end time, not the sale window returned by the
    /// getters below.
    /// </summary>
    public static bool CanStartCheckout(TicketEvent item, DateTimeOffset now)
    {
        return item.Published && item.EndsAt > now;
    }

    public static DateTimeOffset? GetEventSaleOpensAt(TicketEvent item) => item.SaleOpensAt;

    public static DateTimeOffset? GetEventSaleEndsAt(TicketEvent item) => item.SaleEndsAt;

    /// <summary>
    /// Full once issued and reserved seats reach the event's capacity; no capacity is unlimited.
    /// </summary>
    public static TicketEventCapacityStatus CapacityStatus(int? capacity, int issued, int reserved) =>
        capacity is not { } seats ? TicketEventCapacityStatus.Unlimited
        : issued + reserved >= seats ? TicketEventCapacityStatus.Full
        : TicketEventCapacityStatus.Available;
}

public static class TicketReservationPolicy
{
    /// <summary>
    /// Orders that already have an invoice id are never expired here, even after their reservation
    /// time passes.
    /// </summary>
    public static bool CanExpire(TicketOrder order, DateTimeOffset now)
    {
        return order.Status == TicketOrderStatus.Pending
               && string.IsNullOrWhiteSpace(order.InvoiceId)
               && order.ReservationExpiresAt <= now;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so paid orders always hold seats while pending ones hold
    /// only strictly before ReservationExpiresAt; at that exact instant CanExpire is already true.
    /// </summary>
    public static bool HoldsInventory(TicketOrder order, DateTimeOffset now)
    {
        return order.Status == TicketOrderStatus.Paid
               || order.Status == TicketOrderStatus.Pending
               && order.ReservationExpiresAt > now;
    }
}

public static class EventTimeZone
{
    /// <summary>
    /// Any exception from the lookup, such as an unknown or null id, yields UTC.
    /// </summary>
    public static TimeZoneInfo Resolve(TicketEvent item)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(item.TimeZoneId);
        }
        catch
        {
            return TimeZoneInfo.Utc;
        }
    }

    public static DateTimeOffset ToLocal(TicketEvent item, DateTimeOffset instant)
    {
        return TimeZoneInfo.ConvertTime(instant, Resolve(item));
    }

    public static string Format(TicketEvent item, DateTimeOffset instant, string format)
    {
        return ToLocal(item, instant).ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static bool TryConvertSubmittedLocalTime(
        DateTimeOffset submitted,
        TimeZoneInfo timeZone,
        out DateTimeOffset instant,
        out string error)
    {
        // The submitted offset is discarded and only the clock reading is kept, so 09:30+02:00 is
        // read as 09:30 wall time in timeZone.
        var local = DateTime.SpecifyKind(submitted.DateTime, DateTimeKind.Unspecified);
        // Times inside a spring-forward gap are rejected rather than shifted.
        if (timeZone.IsInvalidTime(local))
        {
            instant = default;
            error = "This local time does not exist because of a daylight-saving transition.";
            return false;
        }

        // Times in a fall-back overlap map to two instants, so they are rejected instead of
        // guessing one.
        if (timeZone.IsAmbiguousTime(local))
        {
            instant = default;
            error = "This local time occurs twice because of a daylight-saving transition. Choose another time.";
            return false;
        }

        // The result is normalized to offset zero.
        instant = new DateTimeOffset(
            TimeZoneInfo.ConvertTimeToUtc(local, timeZone),
            TimeSpan.Zero);
        error = null;
        return true;
    }
}

/// <summary>
/// Serialized with snake_case names; the optional strings below are omitted from the JSON when
/// null.
/// </summary>
public sealed class TicketAnalyticsEcommerce
{
    [JsonPropertyName("currency")]
    public required string Currency { get; init; }

    [JsonPropertyName("value")]
    public decimal Value { get; init; }

    [JsonPropertyName("items")]
    public required IReadOnlyList<TicketAnalyticsItem> Items { get; init; }

    [JsonPropertyName("transaction_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TransactionId { get; init; }

    [JsonPropertyName("coupon")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Coupon { get; init; }

    [JsonPropertyName("payment_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PaymentType { get; init; }

    [JsonPropertyName("item_list_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ItemListId { get; init; }

    [JsonPropertyName("item_list_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ItemListName { get; init; }
}
