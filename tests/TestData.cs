/*
 * Builds in-memory fixtures for event-ticket tests: unique store ids, a published event with two
 * ticket types, a pending order, and an issued ticket. Orders and tickets take their event and
 * order ids from earlier fixtures, and all timestamps derive from one shared instant.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

public static class TestData
{
    /// <summary>
    /// Read once when the class initializes, so every fixture shares one instant; the events
    /// therefore started an hour earlier and are still running.
    /// </summary>
    public static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gives "store" plus the first 12 hex digits of a fresh GUID, 17 characters in all.
    /// </summary>
    public static string NewStore() => "store" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>An event with a "ga" type (gaSeats, 0 = unlimited) and a "vip" type of 2 seats.</summary>
    public static TicketEvent Event(string id, int gaSeats = 0, int? capacity = null) => new()
    {
        Id = id, Name = "Event " + id, Slug = id, Status = TicketEventStatus.Published, Capacity = capacity,
        EventStartsAt = Now.AddHours(-1), EndsAt = Now.AddDays(1), ScannerToken = "token-" + id,
        TicketTypes =
        [
            new TicketType { Id = "ga", Price = 10m, Capacity = gaSeats, MaxPerOrder = 10 },
            new TicketType { Id = "vip", Price = 50m, Capacity = 2, MaxPerOrder = 2 }
        ]
    };

    /// <summary>
    /// Zero-quantity lines are dropped, and Total repeats the unit prices: ga = 2 and vip = 1 give
    /// 2 × 10 + 50 = 70.
    /// </summary>
    public static TicketOrder Order(string eventId, int ga = 1, int vip = 0, string buyer = "Ann Buyer") => new()
    {
        Id = Guid.NewGuid().ToString("N"), EventId = eventId, Status = TicketOrderStatus.Pending,
        CreatedAt = Now, ReservationExpiresAt = Now.AddMinutes(15), BuyerName = buyer,
        BuyerEmail = buyer.Replace(' ', '.') + "@Example.com", Currency = "EUR", Total = ga * 10m + vip * 50m,
        Lines = new[] { ("ga", ga, 10m), ("vip", vip, 50m) }.Where(line => line.Item2 > 0)
            .Select(line => new TicketOrderLine { TicketTypeId = line.Item1, Quantity = line.Item2, UnitPrice = line.Item3 }).ToList()
    };

    /// <summary>
    /// Id keeps the first 20 hex digits of a GUID, and CodeHash is a separate random 32-digit GUID.
    /// </summary>
    public static IssuedTicket Ticket(TicketOrder order, string storeId, string type = "ga") => new()
    {
        Id = Guid.NewGuid().ToString("N")[..20], StoreId = storeId, OrderId = order.Id, EventId = order.EventId,
        EventName = "Event " + order.EventId, TicketTypeId = type, CodeHash = Guid.NewGuid().ToString("N"),
        FulfillmentSignature = Convert.ToBase64String(new byte[32]), AttendeeName = order.BuyerName, IssuedAt = Now
    };
}
