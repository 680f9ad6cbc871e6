/*
 * Checks the migration of legacy orders and tickets from store settings into the tables. An order
 * without access credentials gets a new protected token and its hash, while an order that has them
 * keeps them. After a run the legacy settings are emptied and each finished step is recorded in a
 * state setting, so later runs skip it even from a new service instance. A step that throws
 * records nothing, leaves the legacy data in place and runs again on the next call.
 */
using BTCPayServer.Plugins.TalleTo.EventTickets.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using BTCPayServer.Services.Stores;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using static BTCPayServer.Plugins.TalleTo.EventTickets.Tests.TestData;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

public sealed class LegacyMigrationTests : IClassFixture<PostgresDatabase>
{
    private readonly IServiceProvider _services;
    private readonly StoreRepository _stores;
    private readonly EventTicketRecordStore _records;

    public LegacyMigrationTests(PostgresDatabase database)
    {
        _services = database.App.Services;
        _stores = _services.GetRequiredService<StoreRepository>();
        _records = database.Records;
    }

    /// <summary>
    /// Writes the events setting with one event built from each given id.
    /// </summary>
    private Task Events(string store, params string[] ids) =>
        _stores.UpdateSetting(store, "TalleTo.EventTickets.Events", new TicketEventCollection { Events = ids.Select(id => Event(id)).ToList() });

    [Fact]
    public async Task LegacyOrdersAndTicketsMoveIntoTheTablesOnce()
    {
        var store = NewStore();
        await Events(store, "e1");
        var bare = Order("e1");
        var credentialed = Order("e1");
        // This order already has both a hash and a protected token, so both must survive the move.
        credentialed.PublicAccessTokenHash = "kept-hash";
        credentialed.ProtectedPublicAccessToken = "kept-protected";
        await _stores.UpdateSetting(store, "TalleTo.EventTickets.Orders", new TicketOrderCollection { Orders = { [bare.Id] = bare, [credentialed.Id] = credentialed } });
        var ticket = Ticket(bare, store);
        await _stores.UpdateSetting(store, "TalleTo.EventTickets.Tickets", new IssuedTicketCollection { Tickets = { [ticket.Id] = ticket } });

        var migration = _services.GetRequiredService<EventTicketRecordMigrationService>();
        // Orders are migrated before tickets, in the same order Index uses.
        await migration.EnsureOrders(store);
        await migration.EnsureTickets(store);

        var moved = await _records.GetOrderAsync(store, bare.Id);
        // The event name is filled in from the event setting during the move.
        Assert.Equal("Event e1", moved.EventName);
        // The stored token is unprotected with the order-access purpose, and its hash must equal
        // the stored hash. This shows the bare order got a matching new token pair.
        var token = _services.GetRequiredService<IDataProtectionProvider>().CreateProtector("TalleTo.EventTickets.OrderAccess").Unprotect(moved.ProtectedPublicAccessToken);
        Assert.Equal(TicketCheckoutService.HashAccessToken(token), moved.PublicAccessTokenHash);
        var kept = await _records.GetOrderAsync(store, credentialed.Id);
        Assert.Equal(("kept-hash", "kept-protected"), (kept.PublicAccessTokenHash, kept.ProtectedPublicAccessToken));
        Assert.Equal(ticket.Id, (await _records.GetTicket(store, ticket.Id)).Id);
        // The legacy settings still exist but are now empty.
        Assert.Empty((await _stores.GetSettingAsync<TicketOrderCollection>(store, "TalleTo.EventTickets.Orders")).Orders);
        Assert.Empty((await _stores.GetSettingAsync<IssuedTicketCollection>(store, "TalleTo.EventTickets.Tickets")).Tickets);
        // Completed lists the finished steps in the order they ran.
        Assert.Equal(["Orders", "Tickets"], (await _stores.GetSettingAsync<EventTicketRecordMigrationState>(store, EventTicketRecordMigrationService.StateKey)).Completed);

        // Once marked, a later call (here from a new instance) moves nothing.
        var late = Order("e1");
        await _stores.UpdateSetting(store, "TalleTo.EventTickets.Orders", new TicketOrderCollection { Orders = { [late.Id] = late } });
        // A new instance still skips the step, so the mark comes from the stored state setting,
        // not from memory. The late order therefore never reaches the tables.
        await ActivatorUtilities.CreateInstance<EventTicketRecordMigrationService>(_services).EnsureOrders(store);
        Assert.Null(await _records.GetOrderAsync(store, late.Id));
    }

    [Fact]
    public async Task AFailedStepIsNotMarkedAndRunsAgain()
    {
        var store = NewStore();
        // With two events whose ids differ only in case, the order migration is expected to throw
        // ArgumentException.
        await Events(store, "e1", "E1");
        var order = Order("e1");
        await _stores.UpdateSetting(store, "TalleTo.EventTickets.Orders", new TicketOrderCollection { Orders = { [order.Id] = order } });
        var migration = _services.GetRequiredService<EventTicketRecordMigrationService>();
        await Assert.ThrowsAsync<ArgumentException>(() => migration.EnsureOrders(store));
        // After the failure no state is stored, and the order is still in the legacy setting.
        Assert.Null(await _stores.GetSettingAsync<EventTicketRecordMigrationState>(store, EventTicketRecordMigrationService.StateKey));
        Assert.Single((await _stores.GetSettingAsync<TicketOrderCollection>(store, "TalleTo.EventTickets.Orders")).Orders);

        // Once there is only one e1 event, the same instance runs the step again and the order is
        // moved.
        await Events(store, "e1");
        await migration.EnsureOrders(store);
        Assert.NotNull(await _records.GetOrderAsync(store, order.Id));
    }
}
