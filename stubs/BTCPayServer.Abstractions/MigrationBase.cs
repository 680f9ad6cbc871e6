// Stand-in for the host's plug-in migrations: each runs once per database, by id, and the host
// records the ids it applied in the history table of the context's schema.
using BTCPayServer.Abstractions.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BTCPayServer.Data;

public abstract class MigrationBase
{
    protected MigrationBase(string id) => Id = id;

    public string Id { get; }

    /// <summary>Runs the migration unless its id is recorded; returns whether it ran.</summary>
    public abstract Task<bool> ApplyAsync(IServiceProvider services, CancellationToken cancellationToken);
}

public abstract class MigrationBase<TContext>(string id) : MigrationBase(id) where TContext : DbContext
{
    public abstract Task MigrateAsync(TContext dbContext, CancellationToken cancellationToken);

    public override async Task<bool> ApplyAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        var factory = services.GetRequiredService<IDbContextFactory<TContext>>();
        var schema = (factory as BaseDbContextFactory<TContext>)?.Schema ?? "public";
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        await db.Database.OpenConnectionAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Serialises hosts that start together; the lock ends with the transaction.
        await db.Database.ExecuteSqlAsync($"SELECT pg_advisory_xact_lock(hashtext({schema}))", cancellationToken);
        var history = $"\"{schema.Replace("\"", "\"\"")}\".\"__EFMigrationsHistory\"";
        await db.Database.ExecuteSqlRawAsync(
            $"CREATE SCHEMA IF NOT EXISTS \"{schema.Replace("\"", "\"\"")}\"; " +
            $"CREATE TABLE IF NOT EXISTS {history} (\"MigrationId\" character varying(150) PRIMARY KEY, \"ProductVersion\" character varying(32) NOT NULL)",
            cancellationToken);
        var applied = await db.Database.SqlQueryRaw<int>(
            $"SELECT 1 AS \"Value\" FROM {history} WHERE \"MigrationId\" = {{0}}", Id).AnyAsync(cancellationToken);
        if (applied)
            return false;
        await MigrateAsync(db, cancellationToken);
        await db.Database.ExecuteSqlRawAsync(
            $"INSERT INTO {history} (\"MigrationId\", \"ProductVersion\") VALUES ({{0}}, 'stub')", [Id], cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return true;
    }
}
