// Stand-in for the host's context factory base: points a plug-in's context at the host's PostgreSQL
// database and keeps that context's migration history in the plug-in's own schema.
using BTCPayServer.Abstractions.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace BTCPayServer.Abstractions.Contracts;

public abstract class BaseDbContextFactory<T> : IDbContextFactory<T> where T : DbContext
{
    private readonly IOptions<DatabaseOptions> _options;

    protected BaseDbContextFactory(IOptions<DatabaseOptions> options, string schema)
    {
        _options = options;
        Schema = schema;
    }

    public string Schema { get; }

    public abstract T CreateContext(Action<NpgsqlDbContextOptionsBuilder>? npgsqlOptionsAction = null);

    T IDbContextFactory<T>.CreateDbContext() => CreateContext();

    public void ConfigureBuilder(DbContextOptionsBuilder builder, Action<NpgsqlDbContextOptionsBuilder>? npgsqlOptionsAction)
    {
        builder.UseNpgsql(_options.Value.ConnectionString, npgsql =>
        {
            npgsql.MigrationsHistoryTable("__EFMigrationsHistory", Schema);
            npgsqlOptionsAction?.Invoke(npgsql);
        });
    }
}
