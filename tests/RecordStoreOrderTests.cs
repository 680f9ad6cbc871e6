/*
 * Exercises EventTicketRecordStore against PostgreSQL for the order lifecycle up to payment. This
 * covers seat-checked reservations, reading, listing and filtered paging, invoice-creation claims
 * and their tokens, expiry, purging, guarded updates, and holding seats while an invoice is
 * processed. The Saved and Invoiced helpers run the required sequence: save, claim invoice
 * creation, then complete with the claim's token. Every test works in its own store id from
 * NewStore, because all tests in the class share one database. Refused saves are checked to leave
 * no row behind.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using static BTCPayServer.Plugins.TalleTo.EventTickets.Tests.TestData;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

public sealed class RecordStoreOrderTests : IClassFixture<PostgresDatabase>
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly EventTicketRecordStore _records;

    public RecordStoreOrderTests(PostgresDatabase database) => _records = database.Records;

    private async Task<TicketOrder> Saved(string store, TicketEvent item, TicketOrder order)
    {
        Assert.True(await _records.TrySaveOrderAsync(store, item, order, None));
        return order;
    }

    private async Task<TicketOrder> Invoiced(string store, TicketEvent item, TicketOrder order, string invoiceId)
    {
        await Saved(store, item, order);
        // This path uses TryClaimOrderInvoiceCreationAsync and CompleteInvoice, while the
        // fulfilment tests use ClaimInvoiceCreation and CompleteInvoiceCreation.
        var claim = await _records.TryClaimOrderInvoiceCreationAsync(store, order.Id, Now, TimeSpan.FromMinutes(5));
        return await _records.CompleteInvoice(store, order.Id, invoiceId, None, claim.Token, Now);
    }

    [Fact]
    public async Task ReserveAcceptsCapacityExactlyAndRefusesMore()
    {
        var store = NewStore();
        var item = Event("e1", gaSeats: 3);
        Assert.True(await _records.TrySaveOrderAsync(store, item, Order("e1", ga: 2), None));
        // 2 + 1 fills the three GA seats exactly, so the limit is inclusive.
        Assert.True(await _records.TrySaveOrderAsync(store, item, Order("e1", ga: 1), None));
        var refused = Order("e1", ga: 1);
        Assert.False(await _records.TrySaveOrderAsync(store, item, refused, None));
        // A refused save leaves no order behind.
        Assert.Null(await _records.GetOrderAsync(store, refused.Id));
        // Another event's seats and another store's orders do not count.
        Assert.True(await _records.TrySaveOrderAsync(store, Event("e2", gaSeats: 3), Order("e2", ga: 3), None));
        Assert.True(await _records.TrySaveOrderAsync(NewStore(), item, Order("e1", ga: 3), None));
    }

    [Fact]
    public async Task ReserveRefusesBadLinesDuplicatesAndCountsOnlyLiveHolds()
    {
        var store = NewStore();
        var item = Event("e1", gaSeats: 2);
        // The order has only 3 VIP seats' worth of lines, so the refusal comes from the per-order
        // cap, not from capacity.
        Assert.False(await _records.TrySaveOrderAsync(store, item, Order("e1", ga: 0, vip: 3), None)); // over MaxPerOrder
        var unknown = Order("e1");
        unknown.Lines[0].TicketTypeId = "balcony";
        Assert.False(await _records.TrySaveOrderAsync(store, item, unknown, None));
        // Lines of one type (ignoring case) are summed before the checks.
        var split = Order("e1", ga: 2);
        split.Lines = [new() { TicketTypeId = "ga", Quantity = 2 }, new() { TicketTypeId = "GA", Quantity = 1 }];
        // ga 2 and GA 1 add up to 3, which exceeds the 2 seats, although neither line does on its
        // own.
        Assert.False(await _records.TrySaveOrderAsync(store, item, split, None));
        var expired = Order("e1", ga: 2);
        expired.ReservationExpiresAt = Now.AddMinutes(-1);
        // The expired hold counts for nothing, so the next ga: 2 order still fits in 2 seats.
        await Saved(store, item, expired);
        var order = await Saved(store, item, Order("e1", ga: 2));
        // Saving the same order id again is refused even with 10 seats free.
        Assert.False(await _records.TrySaveOrderAsync(store, Event("e1", gaSeats: 10), order, None));
        Assert.False(await _records.TryInsertOrder(store, order));
        Assert.False(await _records.TryCreateIssuanceRecordAsync(store, order, "Event e1"));
        // A new order of ga 5 is accepted here even though the event has 2 seats. No capacity is
        // checked on this path.
        Assert.True(await _records.TryCreateIssuanceRecordAsync(store, Order("e1", ga: 5), "Event e1"));
    }

    [Fact]
    public async Task InsertWithCapacityCountsTheWholeEvent()
    {
        var store = NewStore();
        var item = Event("e1", capacity: 3);
        // capacity counts all ticket types together: ga 1 + vip 1 + ga 1 reaches 3.
        Assert.True(await _records.TryInsertOrderWithCapacity(store, item, Order("e1", ga: 1, vip: 1)));
        Assert.True(await _records.TryInsertOrderWithCapacity(store, item, Order("e1", ga: 1)));
        var refused = Order("e1", ga: 1);
        Assert.False(await _records.TryInsertOrderWithCapacity(store, item, refused));
        Assert.Null(await _records.GetOrder(store, refused.Id));
        // The same refused order goes in against an event with no whole-event capacity.
        Assert.True(await _records.TryInsertOrderWithCapacity(store, Event("e1"), refused));
    }

    [Fact]
    public async Task ReadsAndPagesOrders()
    {
        var store = NewStore();
        var (e1, e2) = (Event("e1"), Event("e2"));
        var first = await Saved(store, e1, Order("e1", buyer: "Zed Alpha"));
        first.CreatedAt = Now.AddMinutes(-5);
        // The backdating is written through UpdateOrderAsync, which makes this the oldest order.
        // That is why it is last in every newest-first list below.
        await _records.UpdateOrderAsync(store, first.Id, order => { order.CreatedAt = first.CreatedAt; return true; });
        for (var i = 0; i < 11; i++) await Saved(store, e2, Order("e2"));
        // That makes 13 orders: one in e1, eleven pending in e2, and one expired, which is
        // cancelled at once.
        await _records.TryExpirePendingOrder(store, (await Saved(store, e2, Expiring())).Id, Now);

        var read = await _records.GetOrderAsync(store, first.Id);
        Assert.Equal(("Zed Alpha", "Event e1", 10m), (read.BuyerName, read.EventName, read.Total));
        Assert.Equal(read.BuyerName, (await _records.GetOrder(store, first.Id)).BuyerName);
        Assert.Null(await _records.GetOrderAsync(NewStore(), first.Id));
        // The limit argument caps the list, so 5 returns 5 and 5000 returns all 13.
        var listed = await _records.ListStoredOrdersAsync(store, 5, None);
        Assert.Equal(5, listed.Count);
        Assert.Equal(13, (await _records.ListStoredOrdersAsync(store, 5000, None)).Count);
        Assert.Equal(first.Id, (await _records.ListOrders(store)).Last().Id);
        Assert.Equal(12, await _records.CountOrders(store, TicketOrderStatus.Pending));

        // The event filter matches "E1" ignoring case and reports the event's stored id, "e1".
        var byEvent = await _records.GetOrderPageAsync(store, new EventTicketOrderQuery { OrderEventId = "E1" }, [e1, e2], None);
        Assert.Equal(("e1", first.Id), (byEvent.EventId, byEvent.Orders.Single().Id));
        // Search text is trimmed and compared ignoring case, and it matches the buyer name "Zed
        // Alpha".
        var bySearch = await _records.GetOrderPageAsync(store, new EventTicketOrderQuery { OrderSearch = " ALPHA " }, [e1, e2], None);
        Assert.Equal(first.Id, bySearch.Orders.Single().Id);
        var byStatus = await _records.GetOrderPageAsync(store, new EventTicketOrderQuery { OrderStatus = "cancelled" }, [e1, e2], None);
        Assert.Equal((TicketOrderStatus?)TicketOrderStatus.Cancelled, byStatus.Status);
        Assert.Single(byStatus.Orders);
        // Unknown events and statuses, and numbers naming no status, drop the filter.
        var unfiltered = await _records.GetOrderPageAsync(store, new EventTicketOrderQuery { OrderEventId = "nope", OrderStatus = "42", OrderPageSize = 10, OrderPage = 9 }, [e1, e2], None);
        // The page size of 10 is kept and page 9 is clamped to 2 of 2, which holds 13 − 10 = 3
        // orders.
        Assert.Equal((false, 13, 2, 2, 3), (unfiltered.IsFiltered, unfiltered.TotalCount, unfiltered.TotalPages, unfiltered.SafePage, unfiltered.Orders.Count));
        Assert.Equal(first.Id, unfiltered.Orders.Last().Id);
        var odd = await _records.GetOrderPageAsync(store, new EventTicketOrderQuery { OrderPageSize = 7 }, [e1, e2], None);
        // A page size of 7 is replaced by 25, so all 13 orders fit on one page.
        Assert.Equal((25, 13), (odd.PageSize, odd.Orders.Count));
    }

    [Fact]
    public async Task PageOrdersFiltersByEventNameStatusesAndDates()
    {
        var store = NewStore();
        var e1 = Event("e1");
        var first = await Saved(store, e1, Order("e1"));
        await Saved(store, Event("e2"), Order("e2"));
        // The event name is trimmed before matching, and a repeated status works the same as one.
        var page = await _records.PageOrders(store, [e1], new EventTicketOrderQuery { EventName = " Event e1 ", Statuses = [TicketOrderStatus.Pending, TicketOrderStatus.Pending] });
        Assert.Equal((1, first.Id, true), (page.TotalCount, page.Orders.Single().Id, page.Summaries["Event e1"].CanStartCheckout));
        var dated = await _records.PageOrders(store, [e1], new EventTicketOrderQuery { FromCreatedAt = Now.AddMinutes(1), ToCreatedAt = Now.AddMinutes(2) });
        // An empty result still reports one page, never zero.
        Assert.Equal((0, 1), (dated.TotalCount, dated.TotalPages));
    }

    private static TicketOrder Expiring()
    {
        var order = Order("e2");
        // One second past now, so the order expires as soon as it is saved.
        order.ReservationExpiresAt = Now.AddSeconds(-1);
        return order;
    }

    [Fact]
    public async Task InvoiceCreationClaimLinkReleaseAndCancel()
    {
        var store = NewStore();
        var item = Event("e1");
        var order = await Saved(store, item, Order("e1"));
        var claim = await _records.TryClaimOrderInvoiceCreationAsync(store, order.Id, Now, TimeSpan.FromMinutes(5));
        Assert.Equal(InvoiceCreationClaimStatus.Acquired, claim.Status);
        Assert.Equal(InvoiceCreationClaimStatus.InProgress, (await _records.TryClaimOrderInvoiceCreationAsync(store, order.Id, Now, TimeSpan.FromMinutes(5))).Status);
        // A token that does not match yields null and links nothing.
        Assert.Null(await _records.CompleteInvoice(store, order.Id, "inv1", None, "not-the-token", Now));
        var linked = await _records.CompleteInvoice(store, order.Id, "inv1", None, claim.Token, Now);
        Assert.Equal("inv1", linked.InvoiceId);
        // Calling again with the same invoice and no token returns the linked order, while a
        // different invoice gets null.
        Assert.Equal("inv1", (await _records.CompleteInvoice(store, order.Id, "inv1", None)).InvoiceId);
        Assert.Null(await _records.CompleteInvoice(store, order.Id, "inv2", None));
        // Once linked, further claims report ExistingInvoice instead of starting a new creation.
        Assert.Equal(InvoiceCreationClaimStatus.ExistingInvoice, (await _records.TryClaimOrderInvoiceCreationAsync(store, order.Id, Now, TimeSpan.FromMinutes(5))).Status);

        var other = await Saved(store, item, Order("e1"));
        var first = await _records.TryClaimOrderInvoiceCreationAsync(store, other.Id, Now, TimeSpan.FromMinutes(5));
        await _records.ReleaseInvoiceCreation(store, other.Id, first.Token);
        var second = await _records.TryClaimOrderInvoiceCreationAsync(store, other.Id, Now, TimeSpan.FromMinutes(5));
        Assert.Equal(InvoiceCreationClaimStatus.Acquired, second.Status);
        // The first token was made stale by the re-claim, so it cannot cancel.
        Assert.False(await _records.TryCancelPendingInvoiceCreation(store, other.Id, first.Token));
        Assert.True(await _records.TryCancelPendingInvoiceCreation(store, other.Id, second.Token));
        Assert.Equal(TicketOrderStatus.Cancelled, (await _records.GetOrderAsync(store, other.Id)).Status);
    }

    [Fact]
    public async Task ClaimInvoiceCreationTwinNeedsALongerLeaseAndThrowsOnALostClaim()
    {
        var store = NewStore();
        var item = Event("e1");
        var order = await Saved(store, item, Order("e1"));
        var claim = await _records.ClaimInvoiceCreation(store, order.Id, Now, TimeSpan.FromMinutes(5));
        Assert.Equal(InvoiceCreationClaimStatus.Acquired, claim.Status);
        Assert.Equal(InvoiceCreationClaimStatus.InProgress, (await _records.ClaimInvoiceCreation(store, order.Id, Now, TimeSpan.FromMinutes(5))).Status);
        // Once the lease has run out another caller takes the order over, and the first claim is lost.
        var takeover = await _records.ClaimInvoiceCreation(store, order.Id, Now.AddMinutes(6), TimeSpan.FromMinutes(5));
        Assert.Equal(InvoiceCreationClaimStatus.Acquired, takeover.Status);
        // The lost token throws instead of returning null, unlike CompleteInvoice.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _records.CompleteInvoiceCreation(store, order.Id, claim.Token, "inv1", Now.AddMinutes(6)));
        var linked = await _records.CompleteInvoiceCreation(store, order.Id, takeover.Token, "inv1", Now);
        // PaymentId takes the same value as the invoice id.
        Assert.Equal(("inv1", "inv1"), (linked.InvoiceId, linked.PaymentId));
        // Linking moves the reservation's expiry to the completion time plus PaymentDeadline,
        // compared within 1 ms because stored timestamps are rounded.
        Assert.Equal(Now.Add(Services.EventTicketProcessor.PaymentDeadline), (await _records.GetOrder(store, order.Id)).ReservationExpiresAt, TimeSpan.FromMilliseconds(1));

        var other = await Saved(store, item, Order("e1"));
        var otherClaim = await _records.ClaimInvoiceCreation(store, other.Id, Now, TimeSpan.FromMinutes(5));
        Assert.True(await _records.CancelClaimedInvoiceCreation(store, other.Id, otherClaim.Token));
        Assert.Equal(TicketOrderStatus.Cancelled, (await _records.GetOrder(store, other.Id)).Status);
    }

    [Fact]
    public async Task ExpiryCancelsAndFreesSeatsKeepingTheOrder()
    {
        var store = NewStore();
        var item = Event("e1", gaSeats: 2);
        var order = await Saved(store, item, Order("e1", ga: 2));
        // At Now the reservation has not ended, so the order is not expired. At exactly
        // ReservationExpiresAt it is.
        Assert.False(await _records.TryExpirePendingOrder(store, order.Id, Now));
        Assert.True(await _records.TryExpirePendingOrder(store, order.Id, order.ReservationExpiresAt));
        var cancelled = await _records.GetOrderAsync(store, order.Id);
        // Expiry changes only the status. The buyer and quantity stay on the cancelled order.
        Assert.Equal((TicketOrderStatus.Cancelled, "Ann Buyer", 2), (cancelled.Status, cancelled.BuyerName, cancelled.Quantity));
        var second = await Saved(store, item, Order("e1", ga: 2));
        Assert.False(await _records.CancelExpiredReservation(store, second.Id, Now));
        Assert.True(await _records.CancelExpiredReservation(store, second.Id, Now.AddHours(1)));
        var kept = await _records.GetOrder(store, second.Id);
        // CancelExpiredReservation leaves ReservationExpiresAt unchanged.
        Assert.Equal((TicketOrderStatus.Cancelled, "Ann Buyer", second.ReservationExpiresAt), (kept.Status, kept.BuyerName, kept.ReservationExpiresAt));
        // Both cancelled ga 2 orders have freed their seats, so a new ga 2 order fits in the 2
        // seats.
        Assert.True(await _records.TrySaveOrderAsync(store, item, Order("e1", ga: 2), None));
    }

    [Fact]
    public async Task PurgeDeletesOnlyOldOrdersNeverInvoiced()
    {
        var store = NewStore();
        var item = Event("e1");
        var old = Order("e1");
        old.ReservationExpiresAt = Now.AddDays(-31);
        await Saved(store, item, old);
        var oldInvoiced = Order("e1");
        await Invoiced(store, item, oldInvoiced, "inv-old");
        // The invoiced order is backdated through UpdateOrderAsync, which writes regardless of
        // invoice state.
        await _records.UpdateOrderAsync(store, oldInvoiced.Id, order => { order.ReservationExpiresAt = Now.AddDays(-31); return true; });
        var recent = await Saved(store, item, Order("e1"));
        // Of the three, only the order that is old and was never invoiced is deleted. An invoice
        // keeps an order, whatever its age.
        Assert.Equal(1, await _records.PurgeAbandonedOrders(store, Now));
        Assert.Null(await _records.GetOrderAsync(store, old.Id));
        Assert.NotNull(await _records.GetOrderAsync(store, oldInvoiced.Id));
        Assert.NotNull(await _records.GetOrderAsync(store, recent.Id));
    }

    [Fact]
    public async Task UpdatesSaveTheMutationAndPendingUpdatesSkipInvoicedOrders()
    {
        var store = NewStore();
        var item = Event("e1");
        var order = await Saved(store, item, Order("e1", ga: 1));
        // The mutated order is returned and stored, and the reserved count reflects the new
        // quantity right away.
        var updated = await _records.UpdatePendingWithoutInvoiceAsync(store, order.Id, Now, value => { value.Lines[0].Quantity = 3; return true; });
        Assert.Equal(3, updated.Quantity);
        Assert.Equal(3, (await _records.GetActiveTicketCountsByEventIdsAsync(store, ["e1"], Now, None))["e1"]["ga"]);
        // At the reservation's end instant the order no longer counts as pending, so the update
        // returns null.
        Assert.Null(await _records.UpdatePendingOrder(store, order.Id, order.ReservationExpiresAt, value => true));
        Assert.Equal("Bea", (await _records.UpdatePendingOrder(store, order.Id, Now, value => { value.BuyerName = "Bea"; return true; })).BuyerName);
        Assert.Equal("Cy", (await _records.UpdateOrder(store, order.Id, value => { value.BuyerName = "Cy"; return true; })).BuyerName);
        Assert.Equal("Cy", (await _records.GetOrderAsync(store, order.Id)).BuyerName);

        var invoiced = await Invoiced(store, item, Order("e1"), "inv1");
        var skipped = await _records.UpdatePendingWithoutInvoiceAsync(store, invoiced.Id, Now, value => { value.BuyerName = "Dee"; return true; });
        // For an invoiced order the stored order comes back unchanged rather than null, so callers
        // must compare the values to detect the skip.
        Assert.Equal("Ann Buyer", skipped.BuyerName);
        Assert.Equal("Dee", (await _records.UpdateOrderAsync(store, invoiced.Id, value => { value.BuyerName = "Dee"; return true; })).BuyerName);
        Assert.Equal("Dee", (await _records.GetOrderAsync(store, invoiced.Id)).BuyerName);
        // An unknown order id yields null.
        Assert.Null(await _records.UpdateOrderAsync(store, "missing", value => true));
    }

    [Fact]
    public async Task ProcessingHoldExtendsTheReservationOrMovesToManualReview()
    {
        var store = NewStore();
        var item = Event("e1", gaSeats: 2);
        var order = await Invoiced(store, item, Order("e1", ga: 2), "inv1");
        // A hold for the linked invoice extends ReservationExpiresAt to the given time, one hour
        // on.
        var held = await _records.TryReserveProcessingInvoiceAsync(store, order.Id, "inv1", item, Now, Now.AddHours(1));
        Assert.Equal(ProcessingReservationStatus.Held, held.Status);
        Assert.Equal(Now.AddHours(1), (await _records.GetOrderAsync(store, order.Id)).ReservationExpiresAt, TimeSpan.FromMilliseconds(1));
        // An invoice the order is not linked to gets Unavailable.
        Assert.Equal(ProcessingReservationStatus.Unavailable, (await _records.TryReserveProcessingInvoiceAsync(store, order.Id, "inv2", item, Now, Now.AddHours(1))).Status);

        // Without seats left beside the other orders, the order goes to manual review.
        var late = await Invoiced(store, Event("e1", gaSeats: 3), Order("e1", ga: 1), "inv3");
        var review = await _records.TryReserveProcessingInvoiceAsync(store, late.Id, "inv3", item, Now, Now.AddHours(1));
        Assert.Equal(ProcessingReservationStatus.ManualReview, review.Status);
        var stored = await _records.GetOrderAsync(store, late.Id);
        Assert.Equal((TicketOrderStatus.ManualReview, TicketManualReviewReason.CapacityUnavailableAfterPayment), (stored.Status, stored.ManualReviewReason));
        // Repeating the call returns ManualReview again rather than another status.
        Assert.Equal(ProcessingReservationStatus.ManualReview, (await _records.TryReserveProcessingInvoiceAsync(store, late.Id, "inv3", item, Now, Now.AddHours(1))).Status);
    }

    [Fact]
    public async Task ReserveProcessingOrderTwinLinksWithinTheGraceWindow()
    {
        var store = NewStore();
        var item = Event("e1", gaSeats: 2);
        var order = await Saved(store, item, Order("e1", ga: 2));
        // A blank invoice id is refused with the shared NotReserved value.
        Assert.Same(ProcessingReservationResult.NotReserved, await _records.ReserveProcessingOrder(store, order.Id, " ", item, Now.AddHours(1), Now));
        // A pending order with no invoice is linked to the given invoice and keeps its original
        // hold.
        Assert.Same(ProcessingReservationResult.ReservedOriginalHold, await _records.ReserveProcessingOrder(store, order.Id, "inv1", item, Now.AddHours(1), Now));
        var stored = await _records.GetOrder(store, order.Id);
        Assert.Equal(("inv1", "inv1"), (stored.InvoiceId, stored.PaymentId));
        // Once linked, a repeat call returns NotReserved.
        Assert.Same(ProcessingReservationResult.NotReserved, await _records.ReserveProcessingOrder(store, order.Id, "inv1", item, Now.AddHours(1), Now));
        // Past its reservation, an order without a live fulfillment claim is not revived.
        var lapsed = await Saved(store, Event("e1", gaSeats: 4), Order("e1", ga: 1));
        // The call made two hours on comes after the order's reservation has lapsed. With no
        // fulfillment claim held, the order is refused rather than held again.
        Assert.Same(ProcessingReservationResult.NotReserved, await _records.ReserveProcessingOrder(store, lapsed.Id, "inv2", item, Now.AddHours(1), Now.AddHours(2)));
    }
}
