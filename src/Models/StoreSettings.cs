using System.Text.Json.Serialization;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Models;

/// <summary>
/// The plug-in's settings for one store, kept in the store's TalleTo.EventTickets.Settings setting.
/// </summary>
public sealed class StoreSettings
{
    public bool EventsEnabled { get; set; }
    /// <summary>
    /// The store's own domain for public pages, when one is mapped.
    /// </summary>
    public string MappedBaseUrl { get; set; }
    public AnalyticsProvider AnalyticsProvider { get; set; }
    public string GoogleAnalyticsMeasurementId { get; set; }
    public string GoogleTagManagerContainerId { get; set; }
    public bool RequireAnalyticsConsent { get; set; } = true;
    public bool RespectDoNotTrack { get; set; } = true;
    public string PrivacyUrl { get; set; }

    public static bool IsArchived(TicketEventStatus status) => status == TicketEventStatus.Archived;
}

public enum AnalyticsProvider
{
    None,
    GoogleAnalytics,
    GoogleTagManager
}

/// <summary>
/// The model of the public pages' analytics partial.
/// </summary>
public sealed class EventTicketAnalyticsContext
{
    public StoreSettings Settings { get; set; } = new();
    public string StoreId { get; set; }
    public string PageType { get; set; }
    public string EventId { get; set; }
    public string EventSlug { get; set; }
}

/// <summary>
/// One item of an analytics ecommerce payload, with the fields the analytics script keeps.
/// </summary>
public sealed class TicketAnalyticsItem
{
    [JsonPropertyName("item_id")]
    public string ItemId { get; init; }
    [JsonPropertyName("item_name")]
    public string ItemName { get; init; }
    [JsonPropertyName("item_variant")]
    public string ItemVariant { get; init; }
    [JsonPropertyName("ticket_type_id")]
    public string TicketTypeId { get; init; }
    [JsonPropertyName("item_category")]
    public string ItemCategory { get; init; }
    [JsonPropertyName("item_list_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ItemListId { get; init; }
    [JsonPropertyName("item_list_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ItemListName { get; init; }
    [JsonPropertyName("price")]
    public decimal Price { get; init; }
    [JsonPropertyName("discount")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? Discount { get; init; }
    [JsonPropertyName("quantity")]
    public int Quantity { get; init; }
}
