#nullable enable
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Abstractions.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Data;

/// <summary>
/// A dedicated migration history keeps this plugin's PostgreSQL projection tables isolated and
/// allows multiple plugins running on the same host to apply independent migrations.
/// </summary>
public sealed class EventTicketsDbContextFactory(
    IOptions<DatabaseOptions> databaseOptions,
    ILoggerFactory loggerFactory)
    : BaseDbContextFactory<EventTicketsDbContext>(databaseOptions, "TalleToEventTickets")
{
    private readonly ILoggerFactory _loggerFactory = loggerFactory;

    public override EventTicketsDbContext CreateContext(Action<NpgsqlDbContextOptionsBuilder>? npgsqlOptionsAction = null)
    {
        DbContextOptionsBuilder<EventTicketsDbContext> builder = new DbContextOptionsBuilder<EventTicketsDbContext>()
            .UseLoggerFactory(_loggerFactory);
        // Applies the shared PostgreSQL settings after the logger, then the caller's provider
        // options. A null action adds none.
        ConfigureBuilder(builder, npgsqlOptionsAction);
        // Each call builds a new context that the caller owns and must dispose.
        return new EventTicketsDbContext(builder.Options);
    }
}
