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
}
