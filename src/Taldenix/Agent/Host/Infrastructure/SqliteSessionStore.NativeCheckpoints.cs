/*
 * Covers tool-return settlement, Human-question activity, lifecycle reads and native checkpoint
 * lookups for the SQLite session store. SettleToolReturnsAsync runs inside UpdateQueueAsync: it
 * walks the owner's tool-return inputs, lets SessionRowCodec decide per row whether the row
 * changed and whether its queued prompt goes, and raises the session's QueueRevision once if
 * anything changed. The checkpoint reads first prove that the execution context belongs to the
 * owner. They then take the checkpoint with the highest StoreVersion, filtered by boundary if one
 * is given, and resolve its context delta through deltas before SessionRowCodec builds the result.
 * The fork helper loads the checkpoint, context and session without tracking and leaves the
 * ownership rules to RequireNativeForkSource.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Persists sessions, history, queue, usage, and the conversation read model in SQLite via EF Core.</summary>
public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>Settles active tool-return inputs for the outcome of their parent run.</summary>
    /// <param name="owner">The session owning the inputs.</param>
    /// <param name="runId">The run whose tool returns were consumed.</param>
    /// <param name="outcome">The outcome to project into the input.</param>
    /// <param name="cancellationToken">Cancels persistence.</param>
    /// <returns>The updated queue snapshot.</returns>
    public Task<StoredPromptQueueSnapshot> SettleToolReturnsAsync(ConversationOwner owner, Guid runId, InputRunOutcome outcome, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(runId);
        // IsDefined rejects integers cast to InputRunOutcome that match no named value.
        if (!Enum.IsDefined(outcome))
            throw new ArgumentOutOfRangeException(nameof(outcome));

        // The lambda reports whether any row changed, so that UpdateQueueAsync receives that flag.
        return UpdateQueueAsync(owner, async (data, session) =>
        {
            // The tool returns of this run are settled.
            var rows = await data.InputDeliveries
                .Where(row => row.OwnerId == owner.Id
                    && row.Kind == InputOriginKind.ToolReturn)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            var changed = false;
            // The query has no runId filter, so every tool-return input of the owner is loaded;
            // which rows this run affects is decided by SettleToolReturnRow, which receives runId.
            foreach (var input in rows)
            {
                // A null result means no queue row exists for the input, and more than one match
                // makes SingleOrDefaultAsync throw.
                var prompt = await data.PromptQueue.SingleOrDefaultAsync(row => row.PromptId == input.Id, cancellationToken).ConfigureAwait(false);
                var (itemChanged, remove) = SessionRowCodec.SettleToolReturnRow(input, prompt, runId, outcome);
                // The null-forgiving operator relies on remove being true only when a queue row
                // was found.
                if (remove)
                    data.PromptQueue.Remove(prompt!);
                changed |= itemChanged;
            }
            // The revision goes up once per call, not once per changed row.
            if (changed)
                session.QueueRevision++;
            return changed;
        }, cancellationToken);
    }

    /// <summary>Durably touches every session with an open Human question for the given plugin.</summary>
    /// <param name="pluginId">The Human plugin identity to inspect.</param>
    /// <param name="cancellationToken">Cancels the mutation.</param>
    /// <returns>The affected session identifiers.</returns>
    public async Task<IReadOnlyList<Guid>> TouchHumanQuestionSessionsAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace-only plugin ids are rejected before any database work.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Distinct makes sure a session with several open questions is touched only once.
        var sessions = await data.HumanQuestions.AsNoTracking()
            .Where(row => row.PluginId == pluginId && row.State == HumanQuestionState.Open)
            .Select(row => row.SessionId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // All touches share one context and are saved and committed together, so either every
        // listed session is touched or none is.
        foreach (var session in sessions)
            await NextActivityAsync(data, new ConversationOwner(session), cancellationToken).ConfigureAwait(false);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // With no open questions the list is empty, and the save and commit do nothing.
        return sessions.AsReadOnly();
    }

    /// <summary>Reads one conversation connection state.</summary>
    public async Task<StoredSessionLifecycle?> ReadSessionLifecycleAsync(ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The row is read without tracking, and a missing session gives null rather than an
        // exception.
        var row = await data.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken).ConfigureAwait(false);
        return row is null ? null : SessionRowCodec.ReadSessionLifecycle(row);
    }

    /// <summary>Reads the latest portable native checkpoint for a context.</summary>
    public async Task<StoredNativeCheckpoint?> ReadNativeCheckpointAsync(
        ConversationOwner owner, Guid contextId, string? boundaryId = null, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(contextId);
        // A null boundary matches any boundary, but a given boundary must not be empty or
        // whitespace.
        if (boundaryId is not null) ArgumentException.ThrowIfNullOrWhiteSpace(boundaryId);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The ownership check, the checkpoint query and the delta read all run in this one
        // transaction.
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The same KeyNotFoundException is raised whether the context does not exist or belongs to
        // another owner.
        if (!await data.ExecutionContexts.AnyAsync(row => row.Id == contextId && row.OwnerId == owner.Id, cancellationToken).ConfigureAwait(false))
            throw new KeyNotFoundException("The execution context does not belong to this conversation.");
        var row = await data.NativeContextCheckpoints.AsNoTracking()
            .Where(row => row.ExecutionContextId == contextId && (boundaryId == null || row.BoundaryId == boundaryId))
            .OrderByDescending(row => row.StoreVersion).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var result = await ReadNativeCheckpointAsync(data, row, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<StoredNativeCheckpoint?> ReadNativeCheckpointAsync(
        AgentDbContext data, NativeContextCheckpointRow? row, CancellationToken cancellationToken)
    {
        if (row is null) return null;
        // A checkpoint without a ContextDeltaId is built with a null base.
        var base_ = row.ContextDeltaId is { } deltaId
            ? await deltas.ReadAsync(data, deltaId, cancellationToken).ConfigureAwait(false) : null;
        return SessionRowCodec.NativeCheckpointOf(row, base_);
    }

    /// <summary>
    /// Unlike the public read, this helper applies no ownership check and no boundary filter.
    /// </summary>
    private static Task<NativeContextCheckpointRow?> LatestNativeCheckpointAsync(
        AgentDbContext data, Guid contextId, CancellationToken cancellationToken) =>
        data.NativeContextCheckpoints.AsNoTracking().Where(row => row.ExecutionContextId == contextId)
            .OrderByDescending(row => row.StoreVersion).FirstOrDefaultAsync(cancellationToken);

    private static async Task<(ExecutionContextRow Context, NativeContextCheckpointRow Checkpoint)> OwnedNativeForkCheckpointAsync(
        AgentDbContext data, Guid sessionId, Guid checkpointId, SessionRowCodec.PreparedNativeFork fork,
        CancellationToken cancellationToken)
    {
        // A missing checkpoint gives KeyNotFoundException, while a missing context or session
        // makes SingleAsync throw instead.
        var checkpoint = await data.NativeContextCheckpoints.AsNoTracking().SingleOrDefaultAsync(row => row.Id == checkpointId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The native fork checkpoint does not exist.");
        var context = await data.ExecutionContexts.AsNoTracking().SingleAsync(row => row.Id == checkpoint.ExecutionContextId, cancellationToken).ConfigureAwait(false);
        var session = await data.Sessions.AsNoTracking().SingleAsync(row => row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        SessionRowCodec.RequireNativeForkSource(context, checkpoint, session, sessionId, checkpointId, fork);
        return (context, checkpoint);
    }
}
