using BTCPayServer.Abstractions.Models;
using BTCPayServer.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BTCPayServer.Plugins.TalleTo.EventTickets;

/// <summary>
/// The class the host calls with its service collection. The host applies the migrations
/// registered here and serves the assembly's controllers and views.
/// </summary>
public sealed class EventTicketsPlugin : BaseBTCPayServerPlugin
{
    public override void Execute(IServiceCollection services)
    {
        services.AddSingleton<EventTicketsDbContextFactory>();
        services.AddSingleton<IDbContextFactory<EventTicketsDbContext>>(provider => provider.GetRequiredService<EventTicketsDbContextFactory>());
        services.AddSingleton<EventTicketRecordStore>();
        services.AddSingleton<EventTicketRecordMigrationService>();
        services.AddSingleton<TicketCheckoutService>();
        services.AddSingleton<TicketRequestRateLimiter>();
        services.AddSingleton<MigrationBase, CreateEventTicketRecordsMigration>();
        services.AddSingleton<MigrationBase, AddTicketDeliveryRetryMigration>();
        services.AddSingleton<MigrationBase, AddTicketCheckInsMigration>();
    }
}
