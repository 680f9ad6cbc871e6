// Stand-in for the host's store repository: keeps one JSON setting per store and name in PostgreSQL.
using BTCPayServer.Abstractions.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Npgsql;

namespace BTCPayServer.Services.Stores;

public class StoreRepository(IOptions<DatabaseOptions> options)
{
    private const string CreateTable =
        "CREATE TABLE IF NOT EXISTS \"StoreSettings\" (\"StoreId\" text NOT NULL, \"Name\" text NOT NULL, \"Value\" text NOT NULL, PRIMARY KEY (\"StoreId\", \"Name\"))";

    public async Task<T?> GetSettingAsync<T>(string storeId, string name) where T : class
    {
        await using var connection = await OpenAsync();
        await using var command = new NpgsqlCommand("SELECT \"Value\" FROM \"StoreSettings\" WHERE \"StoreId\" = @store AND \"Name\" = @name", connection);
        command.Parameters.AddWithValue("store", storeId);
        command.Parameters.AddWithValue("name", name);
        return await command.ExecuteScalarAsync() is string json ? JsonConvert.DeserializeObject<T>(json) : null;
    }

    public async Task UpdateSetting<T>(string storeId, string name, T obj) where T : class
    {
        await using var connection = await OpenAsync();
        await using var command = new NpgsqlCommand(
            "INSERT INTO \"StoreSettings\" (\"StoreId\", \"Name\", \"Value\") VALUES (@store, @name, @value) " +
            "ON CONFLICT (\"StoreId\", \"Name\") DO UPDATE SET \"Value\" = EXCLUDED.\"Value\"", connection);
        command.Parameters.AddWithValue("store", storeId);
        command.Parameters.AddWithValue("name", name);
        command.Parameters.AddWithValue("value", JsonConvert.SerializeObject(obj));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Every connection first creates the settings table if it is missing. The host's repository
    /// relies on its own database migrations for this.
    /// </summary>
    private async Task<NpgsqlConnection> OpenAsync()
    {
        var connection = new NpgsqlConnection(options.Value.ConnectionString);
        await connection.OpenAsync();
        await using var create = new NpgsqlCommand(CreateTable, connection);
        await create.ExecuteNonQueryAsync();
        return connection;
    }
}
