/*
 * Forwards the end of every database transaction to AgentDbContext.EndSnapshotTransaction, passing
 * committed as true only for a commit; a rollback and a failed transaction both report false.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The async overrides do the same work synchronously and return a completed task, so callers have
/// nothing to wait on.
/// </summary>
internal sealed class SnapshotReleaseInterceptor : DbTransactionInterceptor
{
    public override void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData) => End(eventData, committed: true);
    public override Task TransactionCommittedAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    { End(eventData, committed: true); return Task.CompletedTask; }
    public override void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData) => End(eventData, committed: false);
    public override Task TransactionRolledBackAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    { End(eventData, committed: false); return Task.CompletedTask; }

    /// <summary>
    /// A failure counts as not committed, and a context that is not an AgentDbContext is skipped
    /// through the as cast.
    /// </summary>
    public override void TransactionFailed(DbTransaction transaction, TransactionErrorEventData eventData)
        => (eventData.Context as AgentDbContext)?.EndSnapshotTransaction(committed: false);
    public override Task TransactionFailedAsync(DbTransaction transaction, TransactionErrorEventData eventData, CancellationToken cancellationToken = default)
    { (eventData.Context as AgentDbContext)?.EndSnapshotTransaction(committed: false); return Task.CompletedTask; }

    private static void End(TransactionEndEventData eventData, bool committed)
        => (eventData.Context as AgentDbContext)?.EndSnapshotTransaction(committed);
}
