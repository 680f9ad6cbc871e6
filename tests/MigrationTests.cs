/*
 * Checks that the plugin's migrations run exactly once when a host starts on the fixture database,
 * and that their SQL can run again without error. A second host is started on the same database,
 * and every registered MigrationBase must report that it had nothing to apply. The history table
 * must still hold three rows. Each migration is then run directly against a fresh context, and a
 * store query must still succeed. The Scalar helper opens its own connection for each query.
 */
using BTCPayServer.Data;
using BTCPayServer.Plugins.TalleTo.EventTickets.Data;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

public sealed class MigrationTests : IClassFixture<PostgresDatabase>
{
    private readonly PostgresDatabase _database;

    public MigrationTests(PostgresDatabase database) => _database = database;

    [Fact]
    public async Task HostAppliesEachMigrationOnceAndTheStoreWorks()
    {
        // The fixture's host start applied all three; a second start applies none.
        var tables = await Scalar("SELECT count(*) FROM information_schema.tables WHERE table_schema = 'BTCPayServer.Plugins.TalleTo.EventTickets'");
        // PostgreSQL returns count(*) as bigint, which Npgsql gives back as a boxed long, so the
        // expected values are long literals; an int literal would not compare equal to the boxed
        // long.
        Assert.Equal(4L, tables);
        await using var second = await _database.StartHostAsync();
        // A false result from ApplyAsync means that migration found nothing to apply. If any
        // migration returned true, it would run a second time on every host start.
        foreach (var migration in second.Services.GetServices<MigrationBase>())
            Assert.False(await migration.ApplyAsync(second.Services, CancellationToken.None));
        Assert.Equal(3L, await Scalar("SELECT count(*) FROM \"TalleToEventTickets\".\"__EFMigrationsHistory\""));

        // The given SQL itself runs again without error.
        await using var db = second.Services.GetRequiredService<EventTicketsDbContextFactory>().CreateContext();
        // These are called directly, outside the history check, so each script must be rerunnable
        // against tables that already exist.
        await new CreateEventTicketRecordsMigration().MigrateAsync(db, CancellationToken.None);
        await new AddTicketDeliveryRetryMigration().MigrateAsync(db, CancellationToken.None);
        await new AddTicketCheckInsMigration().MigrateAsync(db, CancellationToken.None);

        // Any query against the store works as a smoke check here. The store has no orders, so an
        // empty list is the only correct result.
        Assert.Empty(await second.Services.GetRequiredService<EventTicketRecordStore>().ListStoredOrdersAsync("store", 10, CancellationToken.None));
    }

    /// <summary>
    /// Opens a fresh connection for each call, so the queries never share a connection with the
    /// host's own pool.
    /// </summary>
    private async Task<object> Scalar(string sql)
    {
        await using var connection = new NpgsqlConnection(_database.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }
}
