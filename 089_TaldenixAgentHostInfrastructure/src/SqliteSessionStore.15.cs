using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Commits one finished step of an execution context against the row it loaded, and does not
    /// save; the caller saves. Checks run before any mutation, so a rejected commit leaves the
    /// tracked row untouched.
    /// </summary>
    private async Task<StoredExecutionContext> WriteExecutionContextAsync(
        AgentDbContext data,
        SessionRowCodec.PreparedContextCommit prepared,
        ConversationOwner? expectedOwner,
        CancellationToken cancellationToken)
    {
        var commit = prepared.Commit;
        // A cutoff moves the checkpoint's head back to before a turn, which only makes sense when
        // this commit writes a host-owned context checkpoint.
        if (commit.HistoryBeforeTurnId is not null &&
            (prepared.Context is null || commit.Configuration.Ownership != LlmAgentOwnership.Host))
        {
            throw new ArgumentException("A history cutoff requires a host-owned context checkpoint.", nameof(prepared));
        }

        var row = await data.ExecutionContexts.SingleOrDefaultAsync(
            value => value.Id == commit.ExecutionContextId,
            cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Context {commit.ExecutionContextId} does not exist.");
        if (expectedOwner is not null && row.OwnerId != expectedOwner.Id)
        {
            throw new ArgumentException("The completed context belongs to a different conversation.", nameof(prepared));
        }
        // Optimistic concurrency: the caller must have read the current version. If a row is at 4,
        // only a commit expecting 4 passes, and it leaves the row at 5.
        if (row.StoreVersion != commit.ExpectedStoreVersion)
        {
            throw new SessionStoreConcurrencyException(
                $"Context {row.Id} is at store version {row.StoreVersion}, not {commit.ExpectedStoreVersion}.");
        }
        // Usage is settled against the row's stored owner, not the caller-supplied one, and before
        // the configuration is replaced.
        if (commit.Usage is { } usage)
        {
            await ApplyUsageSettlementAsync(data, new ConversationOwner(row.OwnerId), usage, cancellationToken).ConfigureAwait(false);
        }
        // Validated against the stored configuration before it is overwritten; a commit for a
        // different context is rejected here.
        SessionRowCodec.ValidateSameContext(SessionRowCodec.ReadConfiguration(row), commit.Configuration);
        row.Configuration = prepared.Configuration;
        row.ConfigurationFormatVersion = 2;
        // Both checkpoint rows below copy this incremented version, so a checkpoint and the
        // context state it records share one version number.
        row.StoreVersion = checked(row.StoreVersion + 1);
        // Clearing takes precedence; a null prepared handle otherwise keeps the existing handle.
        if (commit.ClearsNativeHandle) { row.NativeHandle = null; }
        else if (prepared.NativeHandle is not null) { row.NativeHandle = prepared.NativeHandle; }

        ContextCheckpointRow? checkpoint = null;
        NativeContextCheckpointRow? nativeCheckpoint = null;
        if (prepared.Context is not null || prepared.NativeHandle is not null)
        {
            var head = await HeadAsync(data, new ConversationOwner(row.OwnerId), cancellationToken).ConfigureAwait(false);
            var headId = head?.Id;
            // The cutoff turn must lie on the current head's path; the checkpoint then points at
            // its parent, so that turn and everything after it fall outside the history.
            if (commit.HistoryBeforeTurnId is { } cutoffId)
            {
                var turn = await data.HistoryNodes.AsNoTracking()
                    .SingleOrDefaultAsync(value => value.Id == cutoffId, cancellationToken).ConfigureAwait(false);
                if (turn is null || !await OnPathAsync(data, head, turn, cancellationToken).ConfigureAwait(false))
                {
                    throw new KeyNotFoundException("The history cutoff does not belong to this conversation.");
                }
                headId = turn.ParentId;
            }
            Guid? deltaId = null;
            if (prepared.Context is { } prepared_)
            {
                var previous = await LatestCheckpointAsync(data, row.Id, cancellationToken).ConfigureAwait(false);
                // The new delta is chained to the latest checkpoint's delta.
                deltaId = await deltas.WriteAsync(data, prepared_, previous?.ContextDeltaId, cancellationToken).ConfigureAwait(false);
            }
            if (deltaId is { } writtenDeltaId)
            {
                checkpoint = new ContextCheckpointRow
                {
                    Id = Guid.NewGuid(),
                    ExecutionContextId = row.Id,
                    StoreVersion = row.StoreVersion,
                    ContextDeltaId = writtenDeltaId,
                    HeadNodeId = headId
                };
                data.ContextCheckpoints.Add(checkpoint);
            }
            if (prepared.NativeHandle is not null)
            {
                nativeCheckpoint = new NativeContextCheckpointRow
                {
                    Id = Guid.NewGuid(),
                    ExecutionContextId = row.Id,
                    StoreVersion = row.StoreVersion,
                    Configuration = prepared.Configuration,
                    ConfigurationFormatVersion = 2,
                    NativeHandle = prepared.NativeHandle,
                    BoundaryId = commit.NativeHandle!.BoundaryId,
                    HeadNodeId = headId,
                    ContextDeltaId = deltaId
                };
                data.NativeContextCheckpoints.Add(nativeCheckpoint);
            }
        }

        // When this commit wrote no checkpoint of a kind, the returned context links the latest
        // stored one of that kind instead.
        var linkedCheckpoint = checkpoint is null
            ? await ReadCheckpointAsync(data, await LatestCheckpointAsync(data, row.Id, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false)
            : SessionRowCodec.CheckpointOf(checkpoint, prepared.Context!);
        var linkedNative = nativeCheckpoint is null
            ? await ReadNativeCheckpointAsync(
                data,
                await LatestNativeCheckpointAsync(data, row.Id, cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false)
            : SessionRowCodec.NativeCheckpointOf(nativeCheckpoint, prepared.Context!);
        if (commit.ExpectedSelectionRevision is { } selectionRevision)
        {
            await ApplyContextSelectionAsync(data, row, selectionRevision, cancellationToken).ConfigureAwait(false);
        }
        return SessionRowCodec.ExecutionContextOf(row, linkedCheckpoint, linkedNative);
    }

    /// <summary>
    /// Files a human question for a run, at most one open (pending or answering) per run. A repeat
    /// call returns the open question with Replayed set instead of adding another.
    /// </summary>
    public async Task<HumanQuestionResult> DeliverHumanQuestionAsync(
        Guid sessionId,
        Guid runId,
        string invocationId,
        string pluginId,
        JsonElement payload,
        Guid? relatedQuestionId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        await using var data = context();
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var active = await data.HumanQuestions
            .SingleOrDefaultAsync(value => value.RunId == runId &&
                (value.State == HumanQuestionState.Pending || value.State == HumanQuestionState.Answering), cancellationToken).ConfigureAwait(false);
        if (active is not null)
        {
            // Nothing was changed, so the transaction is rolled back rather than committed.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new HumanQuestionResult(SessionRowCodec.HumanQuestionOf(active), Replayed: true);
        }
        var run = await data.RunRequests.SingleOrDefaultAsync(value => value.Id == runId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Run {runId} does not exist.");
        if (run.SessionId != sessionId)
        {
            throw new ArgumentException("The question's run belongs to another conversation.", nameof(runId));
        }
        // An answer already queued for this run means no new question is filed; the result carries
        // no question.
        if (await HasQueuedAnswerAsync(data, runId, cancellationToken).ConfigureAwait(false))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new HumanQuestionResult(null, Replayed: false);
        }
        var session = await data.Sessions.SingleOrDefaultAsync(value => value.Id == sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Session {sessionId} does not exist.");
        long sequence;
        // The sequence is read and advanced together under a shared lock, so each question in a
        // session gets the next number; checked throws on overflow rather than wrapping.
        lock (SessionSequenceLock)
        {
            sequence = session.HumanQuestionSequence;
            session.HumanQuestionSequence = checked(sequence + 1);
        }
        var row = new HumanQuestionRow
        {
            Id = Guid.NewGuid(), SessionId = sessionId, RunId = runId, Sequence = sequence,
            InvocationId = invocationId, PluginId = pluginId, PayloadJson = payload.GetRawText(),
            PayloadSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(payload.GetRawText()))),
            RelatedQuestionId = relatedQuestionId, CreatedAt = now
        };
        data.HumanQuestions.Add(row);
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new HumanQuestionResult(SessionRowCodec.HumanQuestionOf(row), Replayed: false);
    }

    /// <summary>
    /// A message counts as a queued answer only if both its row type and the messageType inside its
    /// JSON payload match; rows with the type but no matching property are ignored.
    /// </summary>
    private async static Task<bool> HasQueuedAnswerAsync(
        AgentDbContext data,
        Guid runId,
        CancellationToken cancellationToken)
    {
        var rows = await data.RunMessages
            .Where(value => value.RunId == runId && value.Type == RunMessageTypes.QueueHumanAnswer)
            .Select(value => value.PayloadJson)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var json in rows)
        {
            var payload = JsonDocument.Parse(json).RootElement;
            if (payload.TryGetProperty("messageType", out var type) &&
                type.GetString() == RunMessageTypes.QueueHumanAnswer)
            {
                return true;
            }
        }

        return false;
    }
}
