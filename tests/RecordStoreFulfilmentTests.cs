/*
 * Exercises EventTicketRecordStore against PostgreSQL for everything after an order is invoiced:
 * fulfillment claims, manual review, delivery claims and retries, the recovery listing, reserved
 * seat counts, ticket storage and check-in, and dashboard figures. The helpers chain the store's
 * required order of calls: save an order, claim invoice creation, complete it with the claim's
 * token, claim fulfillment, then fulfill with that token. Each test works in a store id from
 * NewStore, because every test in the class shares one database. Wherever both a Try…Async method
 * and its unsuffixed counterpart exist, both are checked against the same rule.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Attendance;
using BTCPayServer.Plugins.TalleTo.EventTickets.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using static BTCPayServer.Plugins.TalleTo.EventTickets.Tests.TestData;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

public sealed class RecordStoreFulfilmentTests : IClassFixture<PostgresDatabase>
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Every claim in these tests is held for five minutes. Calls made six or ten minutes later
    /// fall outside it.
    /// </summary>
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(5);
    private readonly EventTicketRecordStore _records;

    public RecordStoreFulfilmentTests(PostgresDatabase database) => _records = database.Records;

    /// <summary>
    /// Claims must be completed with their own token. The returned order is the one stored with its
    /// invoice link, and fulfillment claims are tied to that invoice id.
    /// </summary>
    private async Task<TicketOrder> Invoiced(string store, TicketEvent item, TicketOrder order, string invoiceId)
    {
        Assert.True(await _records.TrySaveOrderAsync(store, item, order, None));
        var claim = await _records.ClaimInvoiceCreation(store, order.Id, Now, Lease);
        return await _records.CompleteInvoiceCreation(store, order.Id, claim.Token, invoiceId, Now);
    }

    /// <summary>
    /// Builds one ticket per unit of quantity on each line (ga: 2 and vip: 1 give three tickets)
    /// and marks the order Paid in memory only. Nothing reaches the database until a fulfil call
    /// stores both.
    /// </summary>
    private static (TicketOrder Paid, List<IssuedTicket> Tickets) Fulfilled(string store, TicketOrder order)
    {
        var tickets = order.Lines.SelectMany(line => Enumerable.Range(0, line.Quantity).Select(_ => Ticket(order, store, line.TicketTypeId))).ToList();
        order.StoreId = store;
        order.Status = TicketOrderStatus.Paid;
        order.TicketIds = tickets.Select(ticket => ticket.Id).ToList();
        return (order, tickets);
    }

    /// <summary>
    /// The shortest path to a stored paid order: one GA seat, invoiced and fulfilled under a single
    /// claim.
    /// </summary>
    private async Task<TicketOrder> Paid(string store, TicketEvent item, string invoiceId)
    {
        var order = await Invoiced(store, item, Order(item.Id, ga: 1), invoiceId);
        var claim = await _records.TryClaimFulfillment(store, order.Id, invoiceId, Now, Lease);
        var (paid, tickets) = Fulfilled(store, order);
        Assert.True(await _records.TryFulfillPaidOrderAsync(store, order.Id, invoiceId, claim.Token, tickets, paid, item, None));
        return paid;
    }

    [Fact]
    public async Task FulfilmentStoresTicketsAndThePaidOrderOnce()
    {
        var store = NewStore();
        var item = Event("e1", gaSeats: 5);
        var order = await Invoiced(store, item, Order("e1", ga: 2, vip: 1), "inv1");
        var claim = await _records.TryClaimFulfillment(store, order.Id, "inv1", Now, Lease);
        Assert.Equal(FulfillmentClaimStatus.Acquired, claim.Status);
        // A second claim for the same invoice while the first is held reports InProgress, and a
        // claim naming a different invoice reports Unavailable; neither replaces the held claim.
        Assert.Equal(FulfillmentClaimStatus.InProgress, (await _records.TryClaimFulfillment(store, order.Id, "inv1", Now, Lease)).Status);
        Assert.Equal(FulfillmentClaimStatus.Unavailable, (await _records.TryClaimFulfillment(store, order.Id, "inv2", Now, Lease)).Status);
        var (paid, tickets) = Fulfilled(store, order);
        // Two tickets for an order of three are refused, and since the assertion on the ticket
        // count later still sees exactly three, this refused call stored nothing.
        Assert.False(await _records.TryFulfillPaidOrderAsync(store, order.Id, "inv1", claim.Token, tickets.Take(2).ToList(), paid, item, None));
        Assert.True(await _records.TryFulfillPaidOrderAsync(store, order.Id, "inv1", claim.Token, tickets, paid, item, None));
        // The result is deliberately ignored. What matters is that the repeat call adds no
        // tickets, which the count of three on the next line confirms.
        await _records.TryFulfillPaidOrderAsync(store, order.Id, "inv1", claim.Token, tickets, paid, item, None);
        Assert.Equal(3, (await _records.GetTicketsByOrder(store, order.Id)).Count);
        Assert.Equal(TicketOrderStatus.Paid, (await _records.GetOrderAsync(store, order.Id)).Status);
        Assert.Equal(FulfillmentClaimStatus.AlreadyFulfilled, (await _records.TryClaimFulfillment(store, order.Id, "inv1", Now, Lease)).Status);
    }

    [Fact]
    public async Task ReleasedFulfilmentCanBeClaimedAgainAndTheTwinCompletesOnce()
    {
        var store = NewStore();
        var item = Event("e1");
        var order = await Invoiced(store, item, Order("e1", ga: 2), "inv1");
        var first = await _records.ClaimFulfillment(store, order.Id, "inv1", Now, Lease);
        Assert.Equal(FulfillmentClaimStatus.Acquired, first.Status);
        // Releasing with a token that does not match leaves the claim in place, as the InProgress
        // result right after shows.
        await _records.ReleaseFulfillment(store, order.Id, "someone-else");
        Assert.Equal(FulfillmentClaimStatus.InProgress, (await _records.TryClaimFulfillment(store, order.Id, "inv1", Now, Lease)).Status);
        await _records.ReleaseFulfillment(store, order.Id, first.Token);
        // The new claim carries a new token, which makes the first one stale.
        var second = await _records.ClaimFulfillment(store, order.Id, "inv1", Now, Lease);
        Assert.Equal(FulfillmentClaimStatus.Acquired, second.Status);
        var (paid, tickets) = Fulfilled(store, order);
        // The stale token from the released claim cannot complete the order.
        Assert.False(await _records.CompleteFulfillment(store, order.Id, "inv1", first.Token, paid, tickets, item));
        Assert.True(await _records.CompleteFulfillment(store, order.Id, "inv1", second.Token, paid, tickets, item));
        Assert.Equal(2, (await _records.GetTicketsByOrder(store, order.Id)).Count);
        // The valid token paired with a different invoice id throws instead of returning false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _records.CompleteFulfillment(store, order.Id, "inv2", second.Token, paid, tickets, item));
    }

    [Fact]
    public async Task ManualReviewMovesUnpaidOrdersOnlyAndRepeatsWithoutWriting()
    {
        var store = NewStore();
        var item = Event("e1", gaSeats: 2);
        var order = await Invoiced(store, item, Order("e1", ga: 2), "inv1");
        // The order is linked to inv1, so a request naming inv2 leaves it untouched.
        Assert.False(await _records.TryMarkManualReviewAsync(store, order.Id, "inv2", TicketManualReviewReason.InvalidTotal, Now, None));
        Assert.True(await _records.TryMarkManualReviewAsync(store, order.Id, "inv1", TicketManualReviewReason.InvalidTotal, Now, None));
        // Repeating the mark an hour later still reports true, but the stored ManualReviewAt stays
        // at the first call's time, as the next assertion checks.
        Assert.True(await _records.TryMarkManualReviewAsync(store, order.Id, "inv1", TicketManualReviewReason.InvalidTotal, Now.AddHours(1), None));
        var reviewed = await _records.GetOrderAsync(store, order.Id);
        // The comparer allows 1 ms because PostgreSQL keeps microseconds while DateTimeOffset
        // keeps 100 ns ticks, so a stored timestamp need not round-trip exactly.
        Assert.Equal((TicketOrderStatus.ManualReview, TicketManualReviewReason.InvalidTotal, Now), (reviewed.Status, reviewed.ManualReviewReason, reviewed.ManualReviewAt.Value), new ReviewComparer());
        // Its seats are freed.
        Assert.True(await _records.TrySaveOrderAsync(store, item, Order("e1", ga: 2), None));
        var paid = await Paid(store, Event("e1"), "inv2");
        // A paid order is refused, so review never pulls a settled order back.
        Assert.False(await _records.TryMarkManualReviewAsync(store, paid.Id, "inv2", TicketManualReviewReason.InvalidTotal, Now, None));

        // The twin also takes an unlinked order, but not one linked to another invoice.
        var unlinked = Order("e1", ga: 0, vip: 1);
        Assert.True(await _records.TrySaveOrderAsync(store, item, unlinked, None));
        // The order already under review is refused here, even with its own invoice id.
        Assert.False(await _records.MarkManualReview(store, order.Id, "inv1", TicketManualReviewReason.AssociationConflict, Now));
        // An order with no invoice is accepted under any invoice id, and is stored as
        // ManualReview.
        Assert.True(await _records.MarkManualReview(store, unlinked.Id, "inv9", TicketManualReviewReason.AssociationConflict, Now));
        Assert.Equal(TicketOrderStatus.ManualReview, (await _records.GetOrder(store, unlinked.Id)).Status);
        Assert.False(await _records.MarkManualReview(store, paid.Id, "inv2", TicketManualReviewReason.AssociationConflict, Now));
    }

    /// <summary>
    /// Compares status, reason and time, allowing the timestamp to differ by under 1 ms.
    /// </summary>
    private sealed class ReviewComparer : IEqualityComparer<(TicketOrderStatus, TicketManualReviewReason?, DateTimeOffset)>
    {
        public bool Equals((TicketOrderStatus, TicketManualReviewReason?, DateTimeOffset) x, (TicketOrderStatus, TicketManualReviewReason?, DateTimeOffset) y) =>
            x.Item1 == y.Item1 && x.Item2 == y.Item2 && (x.Item3 - y.Item3).Duration() < TimeSpan.FromMilliseconds(1);
        /// <summary>
        /// A constant hash sends every comparison to Equals, which is all Assert.Equal needs.
        /// </summary>
        public int GetHashCode((TicketOrderStatus, TicketManualReviewReason?, DateTimeOffset) obj) => 0;
    }

    [Fact]
    public async Task DeliveryIsClaimedRecordedAndNotRepeatedOnceSent()
    {
        var store = NewStore();
        var order = await Paid(store, Event("e1"), "inv1");
        var claim = await _records.TryClaimDelivery(store, order.Id, Now, Lease);
        Assert.Equal(DeliveryClaimStatus.Acquired, claim.Status);
        Assert.Equal(DeliveryClaimStatus.InProgress, (await _records.TryClaimDelivery(store, order.Id, Now, Lease)).Status);
        // A failed attempt that schedules the next try for ten minutes on is recorded, and using
        // it ends the claim.
        Assert.True(await _records.FinishDeliveryAttempt(store, order.Id, claim.Token, false, Now.AddMinutes(10), None, Now));
        // The same token cannot finish a second attempt, even a successful one.
        Assert.False(await _records.FinishDeliveryAttempt(store, order.Id, claim.Token, true, null, None, Now));
        // At five minutes the next attempt is not yet due, so no claim is granted.
        Assert.Equal(DeliveryClaimStatus.Unavailable, (await _records.TryClaimDelivery(store, order.Id, Now.AddMinutes(5), Lease)).Status);
        var retry = await _records.TryClaimDelivery(store, order.Id, Now.AddMinutes(10), Lease);
        Assert.Equal(DeliveryClaimStatus.Acquired, retry.Status);
        // A success clears DeliveryNextAttemptAt, even though a next time was passed in.
        Assert.True(await _records.FinishDeliveryAttempt(store, order.Id, retry.Token, true, Now.AddHours(1), None, Now.AddMinutes(10)));
        var sent = await _records.GetOrderAsync(store, order.Id);
        // Two attempts were recorded: the failure and the success.
        Assert.Equal((2, true, null), (sent.DeliveryAttempts, sent.DeliverySent, sent.DeliveryNextAttemptAt));
        Assert.Equal(DeliveryClaimStatus.AlreadyDelivered, (await _records.TryClaimDelivery(store, order.Id, Now.AddHours(2), Lease)).Status);
    }

    [Fact]
    public async Task DeliveryTwinNeedsADueAttemptAndAnUnexpiredLease()
    {
        var store = NewStore();
        var order = await Paid(store, Event("e1"), "inv1");
        // Right after payment, ClaimDelivery returns the shared NotClaimed value, while
        // TryClaimDelivery at the same instant acquires. The unsuffixed call waits for a scheduled
        // attempt.
        Assert.Same(DeliveryClaim.NotClaimed, await _records.ClaimDelivery(store, order.Id, Now, Lease));
        var first = await _records.TryClaimDelivery(store, order.Id, Now, Lease);
        // The failure schedules the next attempt one minute on, which makes ClaimDelivery eligible
        // at that time.
        Assert.True(await _records.FailDelivery(store, order.Id, first.Token, Now, Now.AddMinutes(1)));
        var claim = await _records.ClaimDelivery(store, order.Id, Now.AddMinutes(1), Lease);
        Assert.Equal(DeliveryClaimStatus.Acquired, claim.Status);
        // The lease runs from minute 1 for five minutes. At minute 6 it has ended, so completion
        // is refused, and the end instant already counts as expired.
        Assert.False(await _records.CompleteDelivery(store, order.Id, claim.Token, Now.AddMinutes(6)));
        Assert.True(await _records.CompleteDelivery(store, order.Id, claim.Token, Now.AddMinutes(2)));
        var sent = await _records.GetOrder(store, order.Id);
        // DeliveryLastAttemptedAt takes the completion time (minute 2), not the claim time.
        Assert.Equal((2, true, Now.AddMinutes(2)), (sent.DeliveryAttempts, sent.DeliverySent, sent.DeliveryLastAttemptedAt.Value));
        // Once sent, the order is never offered for delivery again, even an hour later.
        Assert.Same(DeliveryClaim.NotClaimed, await _records.ClaimDelivery(store, order.Id, Now.AddHours(1), Lease));
    }

    [Fact]
    public async Task RecoverySweepListsDueOrdersAcrossStoresOldestCheckFirst()
    {
        var (storeA, storeB) = (NewStore(), NewStore());
        var item = Event("e1");
        var a = await Invoiced(storeA, item, Order("e1"), "invA");
        var b = await Invoiced(storeB, item, Order("e1"), "invB");
        await Invoiced(storeB, item, Order("e1"), "invC");
        var unlinked = Order("e1");
        Assert.True(await _records.TrySaveOrderAsync(storeA, item, unlinked, None));
        // Other tests' rows are in the same database, so results are narrowed to this test's two
        // stores.
        var mine = (await _records.ListRecoverableFulfillments(Now, 100)).Where(value => value.StoreId == storeA || value.StoreId == storeB).ToList();
        Assert.Equal(3, mine.Count);
        // Only invoiced orders are candidates. The saved order with no invoice is left out.
        Assert.DoesNotContain(mine, value => value.OrderId == unlinked.Id);
        // The invoice id must match the order's link, or the check is not recorded.
        Assert.False(await _records.TryMarkFulfillmentRecoveryCheckedAsync(storeA, a.Id, "invB", Now, None));
        Assert.True(await _records.TryMarkFulfillmentRecoveryCheckedAsync(storeA, a.Id, "invA", Now.AddYears(1), None));
        Assert.True(await _records.MarkFulfillmentRecoveryChecked(storeB, b.Id, "invB", Now.AddYears(2)));
        // With checks stamped one and two years ahead, a and b sort after the unchecked invC
        // order: oldest check first.
        var after = (await _records.ListRecoverableFulfillments(Now, 100)).Where(value => value.StoreId == storeA || value.StoreId == storeB).ToList();
        Assert.Equal([a.Id, b.Id], after.TakeLast(2).Select(value => value.OrderId));
        // A candidate holds the store, the order id and the invoice id, and compares by value.
        Assert.Equal(new FulfillmentRecoveryCandidate(storeA, a.Id, "invA"), after[^2]);
    }

    [Fact]
    public async Task ReservedCountsPerEventAndTicketType()
    {
        var store = NewStore();
        var (e1, e2) = (Event("e1"), Event("e2"));
        await Paid(store, e1, "inv1");
        Assert.True(await _records.TrySaveOrderAsync(store, e1, Order("e1", ga: 2, vip: 1), None));
        Assert.True(await _records.TrySaveOrderAsync(store, e2, Order("e2", ga: 3), None));
        var expired = Order("e2", ga: 4);
        expired.ReservationExpiresAt = Now.AddMinutes(-1);
        Assert.True(await _records.TrySaveOrderAsync(store, e2, expired, None));
        var review = await Invoiced(store, e2, Order("e2", ga: 0, vip: 2), "inv2");
        await _records.TryMarkManualReviewAsync(store, review.Id, "inv2", TicketManualReviewReason.AssociationConflict, Now, None);

        // Counted holds: for e1, the paid ga 1 plus the pending ga 2 and vip 1 give ga 3 and vip
        // 1; for e2, ga 3. The expired ga 4 order and the vip 2 order under review hold nothing.
        var counts = await _records.GetActiveTicketCountsByEventIdsAsync(store, ["e1", "e2", "e3"], Now, None);
        // Keys are matched ignoring case, so "GA" and "ga" read the same entry.
        Assert.Equal((3, 1, 3), (counts["e1"]["GA"], counts["e1"]["vip"], counts["e2"]["ga"]));
        // e3 has no orders and is left out, not reported as zeros.
        Assert.Equal(2, counts.Count);
        Assert.Empty(await _records.GetActiveTicketCountsByEventIdsAsync(store, [], Now, None));
        var twin = await _records.GetReservedCounts(store, ["e1", "e2"], Now);
        // The unsuffixed GetReservedCounts agrees, and it also omits a ticket type with no holds,
        // so e2 has no vip key.
        Assert.Equal((3, 1, 3, false), (twin["e1"]["ga"], twin["e1"]["vip"], twin["e2"]["ga"], twin["e2"].ContainsKey("vip")));

        var upper = Order("E1", ga: 2);
        upper.Lines[0].TicketTypeId = "GA";
        Assert.True(await _records.TrySaveOrderAsync(store, Event("E1"), upper, None));
        // The event id "E1" and type "GA" are folded into the e1 ga count: 3 + 2 = 5.
        Assert.Equal(5, (await _records.GetActiveTicketCountsByEventIdsAsync(store, ["e1", "E1"], Now, None))["e1"]["ga"]);
    }

    [Fact]
    public async Task TicketsAreInsertedReadUpdatedPagedAndCheckedInOnce()
    {
        var store = NewStore();
        var order = Order("e1");
        var tickets = Enumerable.Range(0, 3).Select(_ => Ticket(order, store)).ToList();
        tickets[0].IssuedAt = Now.AddMinutes(-1);
        // The result is the number of rows actually inserted, so a second insert of the same
        // tickets returns 0.
        Assert.Equal(3, await _records.InsertTicketsIfMissing(store, tickets));
        Assert.Equal(0, await _records.InsertTicketsIfMissing(store, tickets));
        Assert.Equal(tickets[1].AttendeeName, (await _records.GetTicket(store, tickets[1].Id)).AttendeeName);
        Assert.Equal(tickets[2].Id, (await _records.FindTicketByCodeHash(store, tickets[2].CodeHash)).Id);
        // Code hash lookups are scoped to the store, so the same hash finds nothing in another
        // store.
        Assert.Null(await _records.FindTicketByCodeHash(NewStore(), tickets[2].CodeHash));
        // tickets[0] was issued a minute earlier, so it comes first in the order's ticket list.
        Assert.Equal(tickets[0].Id, (await _records.GetTicketsByOrder(store, order.Id))[0].Id);
        // Ids are taken once each ignoring case, and blank ids are skipped, so four inputs give
        // two tickets.
        Assert.Equal(2, (await _records.GetTicketsByIds(store, [tickets[0].Id, tickets[1].Id, tickets[1].Id.ToUpperInvariant(), " "])).Count);

        Assert.True(await _records.UpdateIssuedTicketAsync(store, tickets[0].CodeHash, ticket => { ticket.AttendeeName = "Bea"; ticket.CheckedInAt = Now.AddHours(1); return true; }));
        Assert.True(await _records.UpdateTicketByCodeHash(store, tickets[1].CodeHash, ticket => { ticket.AttendeeName = "Cy"; return true; }));
        // An unknown code hash yields false and runs no mutation.
        Assert.False(await _records.UpdateIssuedTicketAsync(store, "missing", ticket => true));
        Assert.Equal(("Bea", "Cy"), ((await _records.GetTicket(store, tickets[0].Id)).AttendeeName, (await _records.GetTicket(store, tickets[1].Id)).AttendeeName));

        var page = await _records.PageAdmissions(store, new EventTicketAdmissionQuery { AdmissionPageSize = 10, AdmissionPage = 5 });
        // Page 5 of size 10 over three tickets is clamped to page 1, the only page.
        Assert.Equal((1, 10, 3, 1, tickets[0].Id), (page.Page, page.PageSize, page.TotalItems, page.TotalPages, page.Items[0].Id));
        // A null query falls back to a page size of 25.
        Assert.Equal(25, (await _records.PageAdmissions(store, null)).PageSize);

        Assert.True(await _records.RecordCheckInAsync(store, tickets[2], None));
        // A ticket checks in only once, and the second attempt returns false.
        Assert.False(await _records.RecordCheckInAsync(store, tickets[2], None));
        Assert.Equal(TicketStatus.CheckedIn, (await _records.GetTicket(store, tickets[2].Id)).Status);
        Assert.Equal(1, (await _records.GetDashboardStatsAsync(store)).InsideTickets);
    }

    [Fact]
    public async Task DashboardStatsCountOrdersRevenueAndTickets()
    {
        var store = NewStore();
        var (e1, e2) = (Event("e1"), Event("e2"));
        await Paid(store, e1, "inv1");
        await Paid(store, e2, "inv2");
        Assert.True(await _records.TrySaveOrderAsync(store, e1, Order("e1", ga: 2), None));
        var cancelled = Order("e1");
        Assert.True(await _records.TrySaveOrderAsync(store, e1, cancelled, None));
        // An hour on, the reservation has lapsed, so this order is stored as Cancelled.
        await _records.TryExpirePendingOrder(store, cancelled.Id, Now.AddHours(1));

        var stats = await _records.GetDashboardStats(store);
        // There are four orders: two paid with one ticket each, one pending, and the cancelled
        // one, which FailedOrderCount counts.
        Assert.Equal((4, 2, 50m, 2, 1, 1), (stats.OrderCount, stats.TicketCount, stats.RevenueTotal, stats.PaidOrderCount, stats.PendingOrderCount, stats.FailedOrderCount));
        Assert.Equal(("Event e1", 10m, 1), (stats.EventSales.Single(value => value.EventId == "e1").EventName, stats.EventSales[0].Revenue, stats.EventSales[0].Tickets));
        Assert.Equal(2, stats.TicketTypeSales.Single().Sold);
        var counts = await _records.GetDashboardStatsAsync(store);
        // The event key is looked up as "E2", so SoldByEvent matches keys ignoring case.
        Assert.Equal((2, 0, 0L, 1), (counts.TotalTickets, counts.InsideTickets, counts.TotalEntrances, counts.SoldByEvent["E2"]));

        // A ticket for an order on "E2" is counted under e2, raising its sold count from 1 to 2.
        Assert.Equal(1, await _records.InsertTicketsIfMissing(store, [Ticket(Order("E2"), store)]));
        Assert.Equal(2, (await _records.GetDashboardStatsAsync(store)).SoldByEvent["e2"]);
    }
}
