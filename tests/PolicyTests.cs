/*
 * Unit tests for the pure policy types; none of them touches a database. The rate limiter is taken
 * from the plugin's own service registration, so the test sees the limits as configured rather
 * than hand-built ones. The checkout, capacity and reservation policies are static functions of an
 * event or order and an instant, and each test probes them on both sides of a boundary. Event time
 * handling is checked for zone lookup, formatting, and converting submitted wall times, including
 * the two daylight-saving edge cases.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using Microsoft.Extensions.DependencyInjection;
using static BTCPayServer.Plugins.TalleTo.EventTickets.Tests.TestData;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

public sealed class PolicyTests
{
    [Fact]
    public void RateLimiterAllowsTwentyReservationsAndTenInvoicesPerClientAMinute()
    {
        var services = new ServiceCollection();
        // The limiter is resolved only after Execute has registered the plugin's services into the
        // collection.
        new EventTicketsPlugin().Execute(services);
        var limiter = services.BuildServiceProvider().GetRequiredService<TicketRequestRateLimiter>();
        // Alternating " Client-A " and "client-a" on one budget shows that client keys are trimmed
        // and compared ignoring case, so all 20 calls count against one client.
        for (var i = 0; i < 20; i++)
            Assert.True(limiter.TryAcquire(TicketRateLimitScope.Reservation, i % 2 == 0 ? " Client-A " : "client-a", Now, out _));
        // The window starts at the first acquisition at Now. Forty seconds later, 20 of its 60
        // seconds remain, so retryAfter is 20 seconds.
        Assert.False(limiter.TryAcquire(TicketRateLimitScope.Reservation, "CLIENT-A", Now.AddSeconds(40), out var retryAfter));
        Assert.Equal(TimeSpan.FromSeconds(20), retryAfter);
        // The other client and the Invoice scope each have a budget of their own. The 20
        // reservations used by client-a take nothing from either.
        Assert.True(limiter.TryAcquire(TicketRateLimitScope.Reservation, "client-b", Now, out _));
        for (var i = 0; i < 10; i++)
            Assert.True(limiter.TryAcquire(TicketRateLimitScope.Invoice, "client-a", Now, out _));
        Assert.False(limiter.TryAcquire(TicketRateLimitScope.Invoice, "client-a", Now, out _));
        // One full minute after Now, the first window has lapsed, so the call succeeds and
        // retryAfter is reset to zero.
        Assert.True(limiter.TryAcquire(TicketRateLimitScope.Reservation, "client-a", Now.AddMinutes(1), out retryAfter));
        Assert.Equal(TimeSpan.Zero, retryAfter);
    }

    [Fact]
    public void CheckoutOpensForPublishedEventsUntilTheirEnd()
    {
        var item = Event("e1");
        Assert.True(TicketEventSalePolicy.CanStartCheckout(item, Now));
        // EndsAt itself is already closed for checkout, so the end bound is exclusive.
        Assert.False(TicketEventSalePolicy.CanStartCheckout(item, item.EndsAt));
        item.Status = TicketEventStatus.Draft;
        Assert.False(TicketEventSalePolicy.CanStartCheckout(item, Now));
        // With a limit of 5, 3 plus 2 fills it exactly (Full), while 3 plus 1 leaves room. A null
        // limit always gives Unlimited.
        Assert.Equal(TicketEventCapacityStatus.Full, TicketEventSalePolicy.CapacityStatus(5, 3, 2));
        Assert.Equal(TicketEventCapacityStatus.Available, TicketEventSalePolicy.CapacityStatus(5, 3, 1));
        Assert.Equal(TicketEventCapacityStatus.Unlimited, TicketEventSalePolicy.CapacityStatus(null, 3, 2));
    }

    [Fact]
    public void ReservationsExpireAndHoldSeatsByStoredStatus()
    {
        var order = Order("e1");
        // A fresh order holds its seats until its ReservationExpiresAt. At that same instant it
        // becomes expirable and stops holding seats, so the boundary counts as expired.
        Assert.False(TicketReservationPolicy.CanExpire(order, Now));
        Assert.True(TicketReservationPolicy.HoldsInventory(order, Now));
        Assert.True(TicketReservationPolicy.CanExpire(order, order.ReservationExpiresAt));
        Assert.False(TicketReservationPolicy.HoldsInventory(order, order.ReservationExpiresAt));
        // Once an invoice is linked, the order can no longer be expired, even past its reservation
        // time.
        order.InvoiceId = "inv1";
        Assert.False(TicketReservationPolicy.CanExpire(order, order.ReservationExpiresAt));
        order.Status = TicketOrderStatus.Paid;
        // A paid order still holds seats a day after its reservation time. Status, not the clock,
        // decides for settled orders.
        Assert.True(TicketReservationPolicy.HoldsInventory(order, order.ReservationExpiresAt.AddDays(1)));
        order.Status = TicketOrderStatus.Cancelled;
        Assert.False(TicketReservationPolicy.HoldsInventory(order, Now));
    }

    [Fact]
    public void EventTimesUseTheEventsZoneAndRefuseSkippedOrRepeatedLocalTimes()
    {
        var item = Event("e1");
        // A zone id the platform does not know resolves to UTC instead of throwing.
        item.TimeZoneId = "Mars/Olympus";
        Assert.Equal(TimeZoneInfo.Utc, EventTimeZone.Resolve(item));
        item.TimeZoneId = "Europe/Berlin";
        var berlin = EventTimeZone.Resolve(item);
        // Berlin is at +02:00 in summer, so 12:00 UTC is shown as 14:00 +02:00.
        Assert.Equal("2026-07-01 14:00 +02:00", EventTimeZone.Format(item, new DateTimeOffset(2026, 7, 1, 12, 0, 0, TimeSpan.Zero), "yyyy-MM-dd HH:mm zzz"));

        // The offset sent with the time is ignored: 09:00 is read as Berlin wall time, so it
        // becomes 07:00 UTC, not 14:00 UTC.
        Assert.True(EventTimeZone.TryConvertSubmittedLocalTime(new DateTimeOffset(2026, 7, 1, 9, 0, 0, TimeSpan.FromHours(-5)), berlin, out var instant, out var error));
        Assert.Equal((new DateTimeOffset(2026, 7, 1, 7, 0, 0, TimeSpan.Zero), null), (instant, error));
        // 02:30 on the spring-forward night is skipped in Berlin, so it is refused with an error
        // message rather than moved.
        Assert.False(EventTimeZone.TryConvertSubmittedLocalTime(new DateTimeOffset(2026, 3, 29, 2, 30, 0, TimeSpan.Zero), berlin, out _, out error));
        Assert.Contains("does not exist", error);
        // 02:30 on the fall-back night happens twice in Berlin, so the instant would be ambiguous
        // and is refused.
        Assert.False(EventTimeZone.TryConvertSubmittedLocalTime(new DateTimeOffset(2026, 10, 25, 2, 30, 0, TimeSpan.Zero), berlin, out _, out error));
        Assert.Contains("occurs twice", error);
    }
}
