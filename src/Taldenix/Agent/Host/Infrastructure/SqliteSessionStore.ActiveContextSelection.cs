/*
 * Makes an execution context the active one for its owner, inside a single database transaction.
 * The call checks two version numbers to catch concurrent changes: the context's own version is
 * checked here, and the owner's selection revision is passed on to ApplyContextSelectionAsync. The
 * selection is saved first. The context is then read back with its latest checkpoints and returned
 * with the owner's new selection revision.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<StoredContextSelection> SelectActiveContextAsync(
        Guid contextId,
        ConversationOwner owner,
        long expectedSelectionRevision,
        long expectedStoreVersion,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(contextId);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedSelectionRevision);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedStoreVersion);
        // The transaction is disposed without a commit if any later step throws, so nothing is
        // written.
        await using AgentDbContext data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
            await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Matching on the owner as well as the id makes another owner's context look exactly like
        // a missing one.
        ExecutionContextRow? context = await data.ExecutionContexts
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == contextId && row.OwnerId == owner.Id,
                cancellationToken)
            .ConfigureAwait(false);
        if (context is null) throw new KeyNotFoundException("The requested context does not belong to this conversation.");
        // Optimistic check: if the caller read version 3 and the row now holds 4, this throws
        // before anything is written.
        if (context.StoreVersion != expectedStoreVersion) throw new SessionStoreConcurrencyException("The target context changed before activation.");
        SessionRow principal = await ApplyContextSelectionAsync(
                data,
                context,
                expectedSelectionRevision,
                cancellationToken)
            .ConfigureAwait(false);
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        // The checkpoints are read after saving, within the same transaction, so the returned
        // snapshot matches the committed selection.
        ContextCheckpointRow? checkpoint = await LatestCheckpointAsync(data, contextId, cancellationToken).ConfigureAwait(false);
        NativeContextCheckpointRow? native = await LatestNativeCheckpointAsync(data, contextId, cancellationToken).ConfigureAwait(false);
        StoredExecutionContext stored = await ReadExecutionContextAsync(
                data,
                context,
                checkpoint,
                native,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The revision is read from the principal row that ApplyContextSelectionAsync returned,
        // after the save.
        return new(owner, principal.ContextSelectionRevision, stored);
    }

}
