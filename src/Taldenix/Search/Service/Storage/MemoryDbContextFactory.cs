/*
 * Builds MemoryDbContext instances on PostgreSQL through Npgsql, pulling a fresh connection target
 * on each call so that every new context uses the current data source. Both factories keep
 * migration history in __EFMigrationsHistory under the memory schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql;

namespace Taldenix.Search.Service.Storage;

/// <summary>
/// Creates contexts on the loaded memory service database from its current connection target.
/// </summary>
internal sealed class MemoryDbContextFactory : IDbContextFactory<MemoryDbContext>
{
    internal sealed record ConnectionTarget(Func<NpgsqlDataSource> Source, bool Prepared);

    internal const string FileName = "memory.sqlite3";

    private readonly Func<ConnectionTarget> target;
    public MemoryDbContextFactory(Func<ConnectionTarget> target)
    {
        this.target = target;
    }

    /// <summary>
    /// Reads the target afresh, so the result can change between calls.
    /// </summary>
    internal bool IsPrivatePrepared => target().Prepared;

    public MemoryDbContext CreateDbContext()
    {
        // Calls both delegates and builds new options per context, so this factory caches no data
        // source.
        return new MemoryDbContext(CreateOptions(target().Source()));
    }

    internal MemoryDbContext CreateUncheckedContext()
    {
        return CreateDbContext();
    }

    internal static DbContextOptions<MemoryDbContext> CreateOptions(NpgsqlDataSource source)
    {
        return new DbContextOptionsBuilder<MemoryDbContext>()
            .UseNpgsql(source, npgsql => npgsql.MigrationsHistoryTable("__EFMigrationsHistory", "memory"))
            .Options;
    }
}

/// <summary>Used only by `dotnet ef` to discover the memory context offline without touching a database.</summary>
public sealed class MemoryDesignContextFactory : IDesignTimeDbContextFactory<MemoryDbContext>
{
    /// <summary>
    /// Uses a fixed local connection string instead of the target delegate.
    /// </summary>
    public MemoryDbContext CreateDbContext(string[] args)
    {
        return new MemoryDbContext(new DbContextOptionsBuilder<MemoryDbContext>()
            .UseNpgsql("Host=localhost", npgsql => npgsql.MigrationsHistoryTable("__EFMigrationsHistory", "memory"))
            .Options);
    }
}
