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

    public async Task<StoredQueueChange<HumanQuestionResult>>
        AnswerHumanQuestionAsync(
            Guid questionId,
            HumanQuestionOutcome outcome,
            DateTimeOffset now,
            TimeSpan? relatedQuestionTimeout,
            Guid? runningRunId,
            string pluginId,
            CancellationToken cancellationToken)
    {
        await using AgentDbContext db = await contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Projecting to Guid? makes an unknown id come back as null rather than an empty Guid.
        Guid? sessionId = await db.HumanQuestions.AsNoTracking()
            .Where(row => row.Id == questionId)
            .Select(row => (Guid?)row.SessionId)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (sessionId is null)
            return new(new(ConversationCommandStatus.TargetNotFound, null,
                $"Unknown question {questionId} in plugin {pluginId}."), Changed: false);
        return await ConversationMigration.MigrateWaitQueueAsync(
            sessionId.Value, SessionRowCodec.WaitQueueRetentionEnabled, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task ResolveUnavailableQuestionsAsync(
        AgentDbContext data, ConversationOwner owner, CancellationToken cancellationToken)
    {
        Dictionary<Guid, Guid>? parents = null;
        string? unavailableSender = null;
        // The loop runs at most 257 passes, and pass 257 always throws. Each pass that resolves
        // something saves its changes and rescans, because resolving one question can change
        // whether another can still be delivered.
        for (int iteration = 0; iteration <= 257; iteration++)
        {
            if (iteration == 257)
            {
                throw new InvalidOperationException("Post-abort question clearing exceeded the recovery bound.");
            }
            // If the owning conversation itself has become unavailable, clearing stops quietly
            // instead of resolving questions on its behalf.
            if (!await ConversationAvailableAsync(data, owner, cancellationToken).ConfigureAwait(false))
            {
                break;
            }
            var changed = false;
            foreach (var pending in data.PendingQuestions.Where(question => question.ResolvedAtUtc == null)
                .OrderBy(question => question.PostedAtUtc)
                .ThenBy(question => question.Id))
            {
                // A recipient that is archived, sits under an archived project, or is a remote box
                // whose originator is archived gets its question closed as "abortedContext"
                // without any authority check.
                if (!await ConversationAvailableAsync(data, new(
                    pending.RecipientConversationId,
                    pending.RecipientKind), cancellationToken).ConfigureAwait(false))
                {
                    pending.ResolutionOutcome = "abortedContext";
                    pending.ResolvedAtUtc = DateTimeOffset.UtcNow;
                    changed = true;
                    continue;
                }
                var sender = new ConversationOwner(pending.SenderConversationId, pending.SenderKind);
                // A sender that may still message the recipient leaves the question pending. Only
                // senders that have lost that authority move on to the placement check.
                if (await MayMessageAsync(data, pending.OwnerPluginId, sender,
                    new(pending.RecipientConversationId, pending.RecipientKind), cancellationToken)
                    .ConfigureAwait(false))
                {
                    continue;
                }
                // unavailableSender caches the result for the last sender checked. It holds that
                // sender's id in "N" form when the ancestry walk ends at the remote root, and
                // string.Empty when it does not. The cache avoids repeating the walk for
                // consecutive questions from the same sender.
                if (unavailableSender != sender.Id.ToString("N"))
                {
                    // The parent map is loaded once per call and reused across passes and senders.
                    // Host roots and rows with no originating session are left out, so the walk
                    // stops at them.
                    parents ??= (await data.Sessions.AsNoTracking()
                        .Where(row => row.Kind is not ConversationKind.HostRoot
                            && row.OriginatingSessionId.HasValue)
                        .Select(row => new { row.Id, row.OriginatingSessionId })
                        .ToListAsync(cancellationToken).ConfigureAwait(false))
                        .ToDictionary(row => row.Id, row => row.OriginatingSessionId!.Value);
                    var current = sender.Id;
                    var seen = new HashSet<Guid>();
                    // Walks originating links up to the topmost ancestor. The seen set turns a
                    // cyclic ancestry into an exception instead of an endless loop.
                    while (parents.TryGetValue(current, out var next))
                    {
                        if (!seen.Add(current))
                        {
                            throw new InvalidDataException("Conversation ancestry contains a cycle.");
                        }
                        current = next;
                    }
                    // Takes the first non-archived, non-local project with a container. When none
                    // exists, the Guid.Empty default is passed on as null.
                    var placement = await data.Projects.AsNoTracking()
                        .Where(project => !project.Archived
                            && project.ContainerId != null
                            && project.HostMode != HostPlacementMode.Local)
                        .Select(project => project.Id)
                        .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
                    // If the sender's topmost ancestor equals the remote root for this placement
                    // and kind, the sender is treated as out of reach for now and its questions
                    // are left pending. Any other ancestry falls through and is closed as
                    // "disconnected".
                    unavailableSender = Taldenix.Agent.Host.Core.Session.ConversationPlacement.RemoteRoot(
                        placement == Guid.Empty ? null : placement,
                        sender.Kind) == current ? current.ToString("N") : string.Empty;
                }
                if (unavailableSender != string.Empty)
                {
                    continue;
                }
                pending.ResolutionOutcome = "disconnected";
                pending.ResolvedAtUtc = DateTimeOffset.UtcNow;
                changed = true;
            }
            // A pass with no resolutions ends the loop without saving. Changes are saved only
            // after a pass that closed at least one question.
            if (!changed)
            {
                break;
            }
            await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
