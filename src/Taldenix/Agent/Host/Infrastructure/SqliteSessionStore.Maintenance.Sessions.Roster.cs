/*
 * Moves one non-archived project to a new place in the roster inside a single transaction.
 * ReorderProjectAsync loads the active rows ordered by Position and then Id, and Reorder removes
 * the chosen row and reinserts it at a clamped index. Renumber then rewrites Position from zero
 * through the change tracker, and CommitOrderAsync saves and commits only if the tracker sees
 * changes. TopPositionAsync returns one less than the lowest Position in a scope, leaving out one
 * row.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore
{
    /// <summary>Moves a project within the active roster.</summary>
    /// <param name="projectId">The project to reorder.</param>
    /// <param name="position">The zero-based destination position.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>A reorder result.</returns>
    public async Task<RosterReorderResult> ReorderProjectAsync(Guid projectId, int position, CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var active = await data.Projects
            .Where(row => !row.Archived)
            .OrderBy(row => row.Position)
            .ThenBy(row => row.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Find returns null when the id is unknown or the project is archived, and Reorder turns
        // that into NotFound.
        var result = Reorder(data, active, active.Find(row => row.Id == projectId), position);
        await CommitOrderAsync(data, transaction, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private static async Task CommitOrderAsync(AgentDbContext data, Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction, CancellationToken cancellationToken)
    {
        // When nothing changed, for example a project moved to the place it already had, nothing
        // is saved and the transaction is disposed without a commit.
        if (!data.ChangeTracker.HasChanges()) return;
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static RosterReorderResult Reorder<TRow>(AgentDbContext data, List<TRow> active, TRow? source, int position) where TRow : class
    {
        if (source is null) return RosterReorderResult.NotFound;
        var ordered = active.ToList();
        ordered.Remove(source);
        // With four active rows, removing the source leaves three, so a position of 10 clamps to 3
        // (the end) and -2 clamps to 0.
        var target = Math.Clamp(position, 0, ordered.Count);
        ordered.Insert(target, source);
        Renumber(data, ordered, 0);
        return new(RosterReorderStatus.Applied, target);
    }

    private static async Task<long> TopPositionAsync<TRow>(AgentDbContext data, IQueryable<TRow> scope, Guid excluded, CancellationToken cancellationToken)
        where TRow : class
    {
        var top = await scope
            .Where(row => EF.Property<Guid>(row, "Id") != excluded)
            .OrderBy(row => EF.Property<long>(row, "Position"))
            .ThenBy(row => EF.Property<Guid>(row, "Id"))
            .Select(row => EF.Property<long>(row, "Position"))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // If no other row is in the scope, FirstOrDefault yields 0 and the result is -1; if the
        // lowest Position is 5, the result is 4.
        return top - 1;
    }

    private static void Renumber<TRow>(AgentDbContext data, IReadOnlyList<TRow> ordered, long first) where TRow : class
    {
        for (var index = 0; index < ordered.Count; index++)
        {
            var property = data.Entry(ordered[index]).Property<long>("Position");
            var value = first + index;
            // Only differing values are assigned, so an unchanged order leaves HasChanges false.
            if (property.CurrentValue != value) property.CurrentValue = value;
        }
    }
}
