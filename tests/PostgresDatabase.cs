/*
 * Fixture shared by each test class that asks for it: every instance creates a fresh, uniquely
 * named database on the configured server and builds the application host against it. Tests use
 * Records for direct store access, ClientAsync for HTTP against a started host, and StartHostAsync
 * to build a further host on the same database. Because each class gets its own database, test
 * classes never see each other's rows, but tests within one class do. Disposal releases the host
 * and the pooled connections.
 */
using BTCPayServer.Host;
using BTCPayServer.Plugins.TalleTo.EventTickets.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

/// <summary>
/// A new empty database on the server named by ConnectionStrings__Postgres, and the host built
/// on it the way the program starts.
/// </summary>
public sealed class PostgresDatabase : IAsyncLifetime
{
    public string ConnectionString { get; private set; } = "";
    public WebApplication App { get; private set; }
    public EventTicketRecordStore Records => App.Services.GetRequiredService<EventTicketRecordStore>();

    public async Task InitializeAsync()
    {
        // The variable must name a server that this account can run CREATE DATABASE against. Its
        // own database is used only to issue that statement.
        var server = Environment.GetEnvironmentVariable("ConnectionStrings__Postgres")
            ?? throw new InvalidOperationException("Run the tests through stubs/with-postgres.sh or set ConnectionStrings__Postgres.");
        // A GUID in "N" format holds only hex digits, so the quoted name needs no escaping and
        // never clashes with another fixture's database.
        var name = "eventtickets_" + Guid.NewGuid().ToString("N");
        await using (var connection = new NpgsqlConnection(server))
        {
            await connection.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE \"{name}\"", connection);
            await create.ExecuteNonQueryAsync();
        }
        // Keeps every other setting from the server string and swaps only the database name.
        ConnectionString = new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
        App = await StartHostAsync();
    }

    /// <summary>Starts the host on a loopback port (once) and returns a client for it.</summary>
    public async Task<HttpClient> ClientAsync()
    {
        if (_client is null)
        {
            await App.StartAsync();
            // The host listens on port 0, so the operating system picks a free port; the real
            // address can only be read from the server after StartAsync.
            var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            // Redirects are not followed, so tests can assert the redirect response itself.
            _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(address) };
        }
        return _client;
    }

    private HttpClient _client;

    /// <summary>
    /// Each call builds a separate host, so callers own the returned app and must dispose of it;
    /// only App is disposed of here.
    /// </summary>
    public Task<WebApplication> StartHostAsync() =>
        StubHost.BuildAsync(["--ConnectionStrings:Postgres=" + ConnectionString, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public async Task DisposeAsync()
    {
        if (App is not null) await App.DisposeAsync();
        // Releases pooled idle connections that would otherwise stay open to the test database
        // after the host is gone.
        NpgsqlConnection.ClearAllPools();
    }
}
