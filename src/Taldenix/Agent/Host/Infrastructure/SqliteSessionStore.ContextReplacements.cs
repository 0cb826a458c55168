/*
 * Manages proposed replacements of an execution context's stored state, and creates and lists
 * execution contexts, opening a fresh database context from `contexts` on each call. Preparing
 * commits the original as a checkpoint and then records a replacement row pointing at it.
 * Accepting commits the accepted payload as a new checkpoint and links it to the row, but only
 * while a session still selects that context at the revision captured in the row. Rejecting lets
 * the codec decide whether the row changes. Each writing method reads its result back inside its
 * own transaction before committing, so an exception thrown earlier disposes the transaction
 * uncommitted.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// SingleAsync throws when no session row has the owner's id.
    /// </summary>
    private static Task<string> TitleAsync(
        AgentDbContext data, ConversationOwner owner, CancellationToken cancellationToken) =>
        data.Sessions.Where(row => row.Id == owner.Id).Select(row => row.Title)
            .SingleAsync(cancellationToken);

    /// <summary>
    /// Availability hides archived targets, those under archived projects
    /// and remote conversations whose originating conversation is archived.
    /// </summary>
    private static Task<bool> ConversationAvailableAsync(
        AgentDbContext data, ConversationOwner owner, CancellationToken token)
    {
        // Runs as a single query. A session whose ProjectId matches no project row counts as
        // unavailable, and so does a Worker session whose originating session is missing.
        return data.Sessions.AnyAsync(row =>
            row.Id == owner.Id && !row.Archived &&
            data.Projects.Any(project =>
                project.Id == row.ProjectId && !project.Archived) &&
            (row.Kind != ConversationKind.Worker ||
             data.Sessions.Any(origin => origin.Id == row.OriginatingSessionId && !origin.Archived)),
            token);
    }

    /// <summary>
    /// Authority for deferred questions: a remote conversation may message
    /// only the non-remote conversation it originated from; any other
    /// conversation may message a remote one only when it originated it
    /// under the same plugin.
    /// </summary>
    private static async Task<bool> MayMessageAsync(
        AgentDbContext data, string pluginId, ConversationOwner sender,
        ConversationOwner recipient, CancellationToken token)
    {
        // A conversation may never message itself.
        if (sender == recipient)
        {
            return false;
        }
        // Both lookups throw when either id has no session row, so an unknown sender or recipient
        // fails instead of returning false.
        var from = await data.Sessions.SingleAsync(row => row.Id == sender.Id, token).ConfigureAwait(false);
        var to = await data.Sessions.SingleAsync(row => row.Id == recipient.Id, token).ConfigureAwait(false);
        // A Worker sender may reach only its own originating session, and only if that session is
        // not a Worker; pluginId plays no part in this branch.
        if (from.Kind == ConversationKind.Worker)
        {
            return to.Kind != ConversationKind.Worker && from.OriginatingSessionId == to.Id;
        }
        // Example: a non-Worker session A may message Worker W only when W.OriginatingSessionId is
        // A's id and W.OwnerPluginId equals the given pluginId.
        if (to.Kind == ConversationKind.Worker)
        {
            return to.OriginatingSessionId == from.Id && to.OwnerPluginId == pluginId;
        }
        // Two non-Worker conversations may always message each other.
        return true;
    }

    public async Task<StoredContextReplacement> PrepareContextReplacementAsync(
        ContextCommit original, InferencePayload proposal, CancellationToken cancellationToken = default)
    {
        // Runs before the database is opened, so input the codec rejects fails without touching
        // storage.
        var captured = SessionRowCodec.PrepareReplacementCommit(original);
        // The text is discarded; the call runs only for whatever checks PayloadText makes on the
        // proposal.
        _ = SessionRowCodec.PayloadText(proposal);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The original is committed as the checkpoint the proposal replaces.
        var saved = await ApplyContextCommitAsync(data, captured, null, cancellationToken).ConfigureAwait(false);
        // The row is built from the checkpoint just saved, so it refers to the original as stored
        // rather than as passed in.
        var row = SessionRowCodec.WriteReplacement(saved, captured, proposal);
        data.ContextReplacements.Add(row);
        // Saved before reading back, because ReadReplacementAsync queries checkpoints by id
        // without tracking and needs the rows written.
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        var result = await ReadReplacementAsync(data, row, cancellationToken).ConfigureAwait(false);
        // Committed only after the read-back succeeds, so a failed read leaves neither the
        // checkpoint nor the row.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<StoredExecutionContext> AcceptContextReplacementAsync(
        Guid replacementId, InferencePayload acceptedContext, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(replacementId);
        // Called for its checks on the accepted payload only; the returned text is unused.
        _ = SessionRowCodec.PayloadText(acceptedContext);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var row = await FindReplacementAsync(data, replacementId, cancellationToken).ConfigureAwait(false);
        var prepared = await ReadReplacementAsync(data, row, cancellationToken).ConfigureAwait(false);
        var original = await data.ExecutionContexts.SingleAsync(
            context => context.Id == row.ExecutionContextId, cancellationToken).ConfigureAwait(false);
        // A non-null codec result is returned as is and nothing is written; null means a new
        // checkpoint has to be committed.
        var result = SessionRowCodec.ReadAcceptedReplacement(original, prepared, acceptedContext);
        if (result is null)
        {
            // Throws KeyNotFoundException if the context is gone, or a concurrency exception if no
            // session still selects it at the captured revision, leaving the transaction
            // uncommitted.
            await RequireSelectedReplacementContextAsync(
                data, row.ExecutionContextId, row.SelectionRevision, cancellationToken).ConfigureAwait(false);
            // The commit carries the store version and configuration captured at prepare time and
            // the selection revision stored on the row.
            var commit = new ContextCommit(
                row.ExecutionContextId, prepared.Original.StoreVersion, prepared.Configuration,
                acceptedContext, null, row.SelectionRevision);
            result = await ApplyContextCommitAsync(
                data, SessionRowCodec.PrepareContextCommit(commit), null, cancellationToken).ConfigureAwait(false);
            // Linking the new checkpoint lets later reads of this replacement include the accepted
            // value.
            row.State = ContextReplacementState.Accepted;
            row.AcceptedCheckpointId = result.Checkpoint.Id;
            await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<StoredContextReplacement> RejectContextReplacementAsync(
        Guid replacementId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(replacementId);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var row = await FindReplacementAsync(data, replacementId, cancellationToken).ConfigureAwait(false);
        // Saves only when the codec reports a change, so a reject that changes nothing writes
        // nothing but still returns the current state.
        if (SessionRowCodec.RejectReplacement(row))
        {
            await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        }
        var result = await ReadReplacementAsync(data, row, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<IReadOnlyList<StoredContextReplacement>> ReadContextReplacementsAsync(
        ConversationOwner owner, Guid? contextId = null, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A null contextId returns every replacement of the owner's contexts. Ordering by the
        // captured selection revision and then id keeps the result stable.
        var rows = await data.ContextReplacements.AsNoTracking().Where(row => data.ExecutionContexts
                .Any(context => context.Id == row.ExecutionContextId && context.OwnerId == owner.Id))
            .Where(row => contextId == null || row.ExecutionContextId == contextId)
            .OrderBy(row => row.SelectionRevision).ThenBy(row => row.Id).ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var result = new List<StoredContextReplacement>(rows.Count);
        // Each row costs further queries in ReadReplacementAsync, so the work grows with the
        // number of replacements.
        foreach (var row in rows) result.Add(await ReadReplacementAsync(data, row, cancellationToken).ConfigureAwait(false));
        return result.AsReadOnly();
    }

    public async Task<IReadOnlyList<UnresolvedContextReplacement>> ReadUnresolvedContextReplacementsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only replacements still in the Prepared state are returned, across all owners.
        var rows = await data.ContextReplacements.AsNoTracking()
            .Where(row => row.State == ContextReplacementState.Prepared)
            .OrderBy(row => row.SelectionRevision).ThenBy(row => row.Id).ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var result = new List<UnresolvedContextReplacement>(rows.Count);
        foreach (var row in rows)
        {
            // The owner comes from the row's execution context; SingleAsync throws if that context
            // row is missing.
            var owner = await data.ExecutionContexts.Where(context => context.Id == row.ExecutionContextId)
                .Select(context => context.OwnerId).SingleAsync(cancellationToken).ConfigureAwait(false);
            result.Add(new(new ConversationOwner(owner), row.Id, row.ExecutionContextId, row.OriginalCheckpointId));
        }
        return result.AsReadOnly();
    }

    private static async Task RequireSelectedReplacementContextAsync(
        AgentDbContext data, Guid contextId, long selectionRevision,
        CancellationToken cancellationToken)
    {
        // Existence is checked first so a missing context gives KeyNotFoundException rather than a
        // concurrency error.
        if (!await data.ExecutionContexts.AnyAsync(row => row.Id == contextId, cancellationToken)
            .ConfigureAwait(false))
            throw new KeyNotFoundException("The replacement context does not exist.");
        // Any session may satisfy this, not only the context's owner; it needs CurrentContextId
        // and ContextSelectionRevision both to match.
        if (!await data.Sessions.AnyAsync(row => row.CurrentContextId == contextId
            && row.ContextSelectionRevision == selectionRevision, cancellationToken).ConfigureAwait(false))
            throw new SessionStoreConcurrencyException("The captured context selection is no longer current.");
    }

    /// <summary>
    /// A missing row becomes KeyNotFoundException rather than a null result.
    /// </summary>
    private static async Task<ContextReplacementRow> FindReplacementAsync(
        AgentDbContext data, Guid id, CancellationToken cancellationToken) =>
        await data.ContextReplacements.SingleOrDefaultAsync(row => row.Id == id, cancellationToken)
            .ConfigureAwait(false) ??
        throw new KeyNotFoundException("The context replacement does not exist.");

    private async Task<StoredContextReplacement> ReadReplacementAsync(
        AgentDbContext data, ContextReplacementRow row, CancellationToken cancellationToken)
    {
        var original = await data.ContextCheckpoints.AsNoTracking()
            .SingleAsync(checkpoint => checkpoint.Id == row.OriginalCheckpointId, cancellationToken)
            .ConfigureAwait(false);
        // AcceptedCheckpointId is set only when a replacement has been accepted; otherwise no
        // accepted checkpoint is read.
        ContextCheckpointRow? accepted = row.AcceptedCheckpointId is { } acceptedId
            ? await data.ContextCheckpoints.AsNoTracking()
                .SingleAsync(checkpoint => checkpoint.Id == acceptedId, cancellationToken)
                .ConfigureAwait(false)
            : null;
        // The value handed to the codec as proposed is read from the original checkpoint row.
        var proposed = await ReadCheckpointAsync(
            data, original, cancellationToken).ConfigureAwait(false);
        // Receives null when nothing was accepted.
        var acceptedValue = await ReadCheckpointAsync(
            data, accepted, cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadReplacement(row, proposed, acceptedValue);
    }

    public async Task<StoredExecutionContext> CreateExecutionContextAsync(
        ConversationOwner owner, ExecutionContextConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateConfiguration(configuration);
        // Validation, serialization and cancellation are all checked before any database work.
        cancellationToken.ThrowIfCancellationRequested();
        var json = StoredExecutionConfiguration.Write(configuration);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // An unknown owner throws rather than creating an orphaned context.
        if (!await data.Sessions.AnyAsync(row => row.Id == owner.Id, cancellationToken).ConfigureAwait(false))
        {
            throw new KeyNotFoundException($"Conversation {owner.Id} does not exist.");
        }
        // The maximum is read inside the transaction; casting to long? lets MaxAsync return null
        // when the owner has no contexts.
        var maximum = await data.ExecutionContexts.Where(row => row.OwnerId == owner.Id)
            .MaxAsync(row => (long?)row.Sequence, cancellationToken).ConfigureAwait(false);
        // Sequences start at 0: no contexts gives null, then -1 + 1 = 0; existing sequences 0, 1,
        // 2 give 3.
        var sequence = (maximum ?? -1L) + 1L;
        var context = new ExecutionContextRow
        {
            Id = Guid.NewGuid(), OwnerId = owner.Id, Sequence = sequence,
            Configuration = json,
            ConfigurationFormatVersion = 2
        };
        data.ExecutionContexts.Add(context);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // A new context has no checkpoints, so both checkpoint arguments are null.
        return SessionRowCodec.ExecutionContextOf(context, null, null);
    }

    public async Task<IReadOnlyList<StoredExecutionContext>> ListContextsAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Contexts come back in creation order by Sequence.
        var rows = await data.ExecutionContexts.AsNoTracking()
            .Where(row => row.OwnerId == owner.Id).OrderBy(row => row.Sequence)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<StoredExecutionContext>(rows.Count);
        foreach (var context in rows)
        {
            // Each context gets its latest checkpoint and latest native checkpoint, two extra
            // queries per context.
            result.Add(await ReadExecutionContextAsync(
                data, context,
                await LatestCheckpointAsync(data, context.Id, cancellationToken).ConfigureAwait(false),
                await LatestNativeCheckpointAsync(data, context.Id, cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false));
        }
        // All reads share one transaction, committed only after every context has been read.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result.AsReadOnly();
    }
}
