/*
 * Brings the SQLite session database up to the latest Entity Framework migration and logs what was
 * applied. UpgradeAsync first reads the applied and the known migration ids, then clears any
 * leftover migration lock rows, and runs the migrator only if some known id is still unapplied.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

internal sealed class SessionSchema(IDbContextFactory<AgentDbContext> contexts, ILogger logger)
{
    internal async Task UpgradeAsync(CancellationToken cancellationToken)
    {
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var (applied, all) = await ReadAsync(context, cancellationToken).ConfigureAwait(false);
        // This runs before the pending check, so leftover lock rows are cleared even when nothing
        // needs migrating; the existence check keeps the DELETE from failing on a database that
        // has no lock table.
        if (await TableExistsAsync(context, "__EFMigrationsLock", cancellationToken).ConfigureAwait(false))
        {
            var cleared = await context.Database.ExecuteSqlRawAsync("""DELETE FROM "__EFMigrationsLock";""", cancellationToken).ConfigureAwait(false);
            if (cleared > 0)
            {
                logger.Warning("Cleared {RowCount} leftover session database migration lock rows", cleared);
            }
        }
        var done = new HashSet<string>(applied, StringComparer.Ordinal);
        // Pending ids keep the order of the known list; for example, known A, B, C with only A
        // applied gives B, C.
        var pending = all.Where(id => !done.Contains(id)).ToArray();
        if (pending.Length == 0)
        {
            return;
        }
        logger.Information("Applying {MigrationCount} session database migrations", pending.Length);
        var start = Stopwatch.GetTimestamp();
        // All pending migrations are applied in one call, so the per-migration log lines below are
        // written only after every one has succeeded; a failure throws and none of them is logged.
        await context.GetService<IMigrator>().MigrateAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        var elapsed = Stopwatch.GetElapsedTime(start);
        foreach (var migration in pending)
        {
            logger.Information("Applied session database migration {Migration}", migration);
        }
        logger.Information("Applied {MigrationCount} session database migrations in {Elapsed}", pending.Length, elapsed);
    }

    internal static async Task<(IReadOnlyList<string> Applied, IReadOnlyList<string> All)> ReadAsync(
        AgentDbContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var applied = new List<string>();
        applied.AddRange(await context.Database.GetAppliedMigrationsAsync(cancellationToken).ConfigureAwait(false));
        var all = new List<string>();
        all.AddRange(context.Database.GetMigrations());
        return (applied, all);
    }

    private static async Task<bool> TableExistsAsync(
        AgentDbContext context,
        string table,
        CancellationToken cancellationToken)
    {
        // The interpolated table name becomes a SQL parameter, and the count is aliased "Value"
        // because that is the column name SqlQuery reads for a scalar result.
        var rows = await context.Database.SqlQuery<int>($"""
            SELECT COUNT(*) AS "Value" FROM sqlite_master WHERE type = 'table' AND name = {table}
            """).SingleAsync(cancellationToken).ConfigureAwait(false);
        return rows > 0;
    }
}
