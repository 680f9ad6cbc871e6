/*
 * Seeds a store with three events and orders in several states, then checks the dashboard's
 * rendered HTML. Orders are seeded through the record store and the settings repository, and pages
 * are fetched with the fixture's HTTP client. The tests cover event counters, check-in windows,
 * order filters and paging, and scanner link rotation. Every test seeds its own new store, so
 * tests sharing the fixture database do not see each other's data.
 */
using System.Net;
using BTCPayServer.Plugins.TalleTo.EventTickets.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Services.Stores;
using Microsoft.Extensions.DependencyInjection;
using static BTCPayServer.Plugins.TalleTo.EventTickets.Tests.TestData;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

public sealed class DashboardTests : IClassFixture<PostgresDatabase>
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly PostgresDatabase _database;
    private readonly StoreRepository _stores;
    private readonly EventTicketRecordStore _records;

    public DashboardTests(PostgresDatabase database)
    {
        _database = database;
        // This is the app's own repository, so settings written here are the ones the controller
        // reads.
        _stores = database.App.Services.GetRequiredService<StoreRepository>();
        _records = database.Records;
    }

    /// <summary>
    /// e1 (5 seats) with a paid, a pending and a manual-review order; e2 (no capacity) with a
    /// cancelled order and a legacy order; e3 archived.
    /// </summary>
    private async Task<string> SeedStore()
    {
        var store = NewStore();
        var e1 = Event("e1", capacity: 5);
        var e2 = Event("e2");
        var e3 = Event("e3");
        // e3 is archived so it appears only with showArchived. e2 starts tomorrow, so its check-in
        // window is closed.
        e3.Status = TicketEventStatus.Archived;
        e2.EventStartsAt = Now.AddDays(1);
        e2.EndsAt = Now.AddDays(2);
        await _stores.UpdateSetting(store, "TalleTo.EventTickets.Events", new TicketEventCollection { Events = [e1, e2, e3] });
        await _stores.UpdateSetting(store, "TalleTo.EventTickets.Settings", new StoreSettings { EventsEnabled = true });

        var paid = Order("e1", buyer: "Paula Paid");
        Assert.True(await _records.TrySaveOrderAsync(store, e1, paid, None));
        // A paid order passes through each step in turn. The invoice claim's token completes the
        // invoice, and the fulfilment claim's token then lets the order be fulfilled with one
        // ticket.
        var claim = await _records.TryClaimOrderInvoiceCreationAsync(store, paid.Id, Now, TimeSpan.FromMinutes(5));
        await _records.CompleteInvoice(store, paid.Id, "inv-paid", None, claim.Token, Now);
        var fulfilment = await _records.TryClaimFulfillment(store, paid.Id, "inv-paid", Now, TimeSpan.FromMinutes(5));
        var ticket = Ticket(paid, store);
        // The local copy is set to its paid state before it is handed to TryFulfillPaidOrderAsync.
        paid.StoreId = store;
        paid.InvoiceId = "inv-paid";
        paid.Status = TicketOrderStatus.Paid;
        paid.TicketIds = [ticket.Id];
        Assert.True(await _records.TryFulfillPaidOrderAsync(store, paid.Id, "inv-paid", fulfilment.Token, [ticket], paid, e1, None));
        // One check-in gives e1 one entered ticket.
        Assert.True(await _records.RecordCheckInAsync(store, ticket, None));
        // Two seats on a live reservation become e1's Pending of 2. With 1 sold and capacity 5,
        // that leaves 5 - 1 - 2 = 2 available.
        Assert.True(await _records.TrySaveOrderAsync(store, e1, Order("e1", ga: 2, buyer: "Pat Pending"), None));
        var review = Order("e1", buyer: "Rey Review");
        Assert.True(await _records.TrySaveOrderAsync(store, e1, review, None));
        // The manual-review order produces the "needs" notice and the warning button for e1.
        Assert.True(await _records.MarkManualReview(store, review.Id, "inv-review", TicketManualReviewReason.AssociationConflict, Now));
        var cancelled = Order("e2", buyer: "Cal Cancelled");
        Assert.True(await _records.TrySaveOrderAsync(store, e2, cancelled, None));
        // Expiring at an hour past Now turns e2's order into the cancelled one the counters
        // expect.
        Assert.True(await _records.TryExpirePendingOrder(store, cancelled.Id, Now.AddHours(1)));
        var legacy = Order("e2", buyer: "Leo Legacy");
        // This order exists only in the legacy setting. Opening the dashboard moves it into the
        // tables, which makes five orders in all.
        await _stores.UpdateSetting(store, "TalleTo.EventTickets.Orders", new TicketOrderCollection { Orders = { [legacy.Id] = legacy } });
        return store;
    }

    private async Task<string> Page(string path)
    {
        var response = await (await _database.ClientAsync()).GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Splitting on the text gives one more part than there are matches. For example,
    /// "a&lt;x&gt;b&lt;x&gt;" splits into three parts, so it counts 2.
    /// </summary>
    private static int Count(string html, string text) => html.Split(text).Length - 1;

    [Fact]
    public async Task DashboardShowsEventFiguresAndOrders()
    {
        var store = await SeedStore();
        var html = await Page($"/plugins/{store}/eventtickets");
        Assert.Contains("Events are enabled", html);
        // Archived e3 is hidden by default, leaving two event rows.
        Assert.Equal(2, Count(html, "<tr data-event-row"));
        Assert.Contains(">Event e1</a>", html);
        Assert.Contains("<span>1/5</span>", html);
        // 1 issued of 5, and 5 - 1 sold - 2 pending = 2 available.
        Assert.Contains("aria-label=\"1 of 5 issued, 2 available\"", html);
        Assert.Contains("1 ticket order needs", html);
        Assert.Contains($"data-scanner-url=\"/stores/{store}/events/e1/scanner/token-e1\"", html);
        // The legacy order was moved into the tables when the dashboard opened.
        Assert.Contains("<td>Leo Legacy</td>", html);
        Assert.Contains("<td>Event e1</td>", html);
        Assert.Contains("10.00 EUR", html);
        // The five orders are the paid, pending, manual-review, cancelled and legacy ones.
        Assert.Contains("Showing 1-5 of 5 orders.", html);
    }

    [Fact]
    public async Task EventCountersFollowOrderStatusesAndEventTimes()
    {
        var store = await SeedStore();
        var html = await Page($"/plugins/{store}/eventtickets?showArchived=true");
        Assert.Equal(3, Count(html, "<tr data-event-row"));
        // Skipping the first part drops the markup before the first event row.
        var rows = html.Split("<tr data-event-row")[1..];
        var e1 = rows.Single(row => row.Contains(">Event e1</a>"));
        var e2 = rows.Single(row => row.Contains(">Event e2</a>"));
        // Sold, pending, cancelled and manual review of e1; e2's only order was cancelled.
        Assert.Contains("<td class=\"text-end\">1</td>", e1);
        Assert.Contains("(Can progress)", e1);
        Assert.Equal(2, Count(e1, "<span>1/5</span>")); // issued and checked in
        Assert.Contains("text-bg-info", e1);
        Assert.Contains("text-bg-secondary", e2);
        Assert.Contains("btn btn-sm btn-warning", e1);
        Assert.DoesNotContain("btn btn-sm btn-warning", e2);
        Assert.Contains("<td class=\"text-end\">1</td>", e2[e2.IndexOf("No cutoff", StringComparison.Ordinal)..]);

        // A checked-in ticket under "E1" counts for e1.
        var upper = Ticket(Order("E1"), store);
        Assert.Equal(1, await _records.InsertTicketsIfMissing(store, [upper]));
        Assert.True(await _records.RecordCheckInAsync(store, upper, None));
        var merged = (await Page($"/plugins/{store}/eventtickets")).Split("<tr data-event-row")[1..].Single(row => row.Contains(">Event e1</a>"));
        // After the second check-in, the e1 row shows 2/5 twice.
        Assert.Equal(2, Count(merged, "<span>2/5</span>"));
    }

    [Fact]
    public async Task OrderFiltersPageSizeAndPaging()
    {
        var store = await SeedStore();
        // The lowercase status value is accepted and keeps only the paid order.
        var paid = await Page($"/plugins/{store}/eventtickets?orderStatus=paid");
        Assert.Contains("<td>Paula Paid</td>", paid);
        Assert.DoesNotContain("<td>Pat Pending</td>", paid);
        // The event filter and the lowercase search together leave only Leo Legacy's order.
        var byEvent = await Page($"/plugins/{store}/eventtickets?OrderEventId=e2&OrderSearch=leo");
        Assert.Contains("Showing 1-1 of 1 orders.", byEvent);
        // An unknown status and an unknown event id filter nothing, so all five orders are listed.
        var unknown = await Page($"/plugins/{store}/eventtickets?orderStatus=refunded&orderEventId=nope");
        Assert.Contains("Showing 1-5 of 5 orders.", unknown);
        // Page 3 of size 10 lies past the only page, so the list falls back to the first page and
        // the chosen size stays selected.
        var second = await Page($"/plugins/{store}/eventtickets?orderPageSize=10&orderPage=3");
        Assert.Contains("Showing 1-5 of 5 orders.", second);
        Assert.Contains("<option value=\"10\" selected>10 / page</option>", second);
    }

    [Fact]
    public async Task RotatingTheScannerTokenChangesTheLink()
    {
        var store = await SeedStore();
        var client = await _database.ClientAsync();
        var response = await client.PostAsync($"/plugins/{store}/eventtickets/e1/rotate-scanner", null);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Events[0] is e1, the event whose token was rotated.
        var token = (await _stores.GetSettingAsync<TicketEventCollection>(store, "TalleTo.EventTickets.Events")).Events[0].ScannerToken;
        Assert.NotEqual("token-e1", token);
        var html = await Page($"/plugins/{store}/eventtickets");
        Assert.Contains($"/events/e1/scanner/{token}\"", html);
        Assert.DoesNotContain("scanner/token-e1\"", html);
        // An unknown event id returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/plugins/{store}/eventtickets/nope/rotate-scanner", null)).StatusCode);
    }
}
