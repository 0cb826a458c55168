/*
 * Creates a project together with its first session, and closes a plugin's human question by
 * queuing the answer or dismissal as conversation input. CreateProjectAsync writes the project row
 * and an idle project session in one transaction. CloseHumanQuestionAsync checks its arguments and
 * finds the owning session in a short read-only context scoped to the plugin. It then passes
 * ResolveHumanQuestionInTransactionAsync to QueueTransactionAsync, which calls it with a context
 * and an input queue owner. The resolver handles repeat closes, unavailable sessions and invalid
 * outcomes before it changes the row, restarts a related message's deadline and appends queued
 * input.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// A session store backed by SQLite.
/// </summary>
public sealed partial class SqliteSessionStore : ISessionStore, ISessionHistoryClearing, IUsageStore
{
    /// <inheritdoc />
    public async Task<StoredProject> CreateProjectAsync(
        string workingDirectory,
        string sessionTitle,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionTitle);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Two fresh ids are generated here. The position is read inside the open transaction, so
        // the read and the insert belong to the same unit of work.
        var project = new StoredProject(Guid.NewGuid(), Guid.NewGuid(), workingDirectory, false)
        {
            Position = await TopPositionAsync(context, context.Projects, Guid.Empty, cancellationToken)
                .ConfigureAwait(false),
        };
        context.Projects.Add(new ProjectRow
        {
            Id = project.Id,
            WorkingDirectory = project.WorkingDirectory,
            Position = project.Position,
        });
        // One timestamp feeds both Created and Updated, so a new session has identical values for
        // the two.
        var now = DateTimeOffset.UtcNow;
        context.Sessions.Add(SessionRowCodec.WriteSession(new StoredSession(
            project.SessionId,
            project.Id,
            Kind: ConversationKind.Project,
            Status: SessionStatus.Idle,
            LifecycleRevision: 0L,
            Title: sessionTitle,
            Created: now,
            Updated: now,
            Archived: false,
            Model: null!)));
        // Both rows are saved together. If anything throws before the commit, the await-using
        // transaction is disposed uncommitted and EF Core rolls it back.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return project;
    }

    /// <inheritdoc />
    public async Task<StoredQueueChange<HumanQuestionResult>> CloseHumanQuestionAsync(
        Guid questionId,
        string pluginId,
        HumanQuestionOutcome outcome,
        Guid? runningRunId,
        TimeSpan? relatedQuestionTimeout,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(questionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(outcome);
        if (runningRunId is { } checkedRun)
        {
            SessionRowCodec.ValidateId(checkedRun);
        }

        if (relatedQuestionTimeout is { } limit)
        {
            // The timeout must be strictly positive: TimeSpan.Zero or any negative span throws,
            // while null skips the check.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(limit, TimeSpan.Zero);
        }

        Guid owner;
        // This context is disposed before the queue transaction starts. Filtering by plugin means
        // that a missing id and another plugin's question both raise the same
        // KeyNotFoundException.
        await using (var ownerContext = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            owner = await ownerContext.HumanQuestions.AsNoTracking()
                .Where(row => row.Id == questionId && row.PluginId == pluginId)
                .Select(row => (Guid?)row.SessionId)
                .SingleOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The question does not belong to this feature.");
        }

        // The session found above decides which conversation's queue the transaction locks and
        // appends to.
        var conversationOwner = new ConversationOwner(owner);
        return await QueueTransactionAsync(
            conversationOwner,
            (context, inputOwner) => ResolveHumanQuestionInTransactionAsync(
                context,
                inputOwner,
                conversationOwner,
                questionId,
                pluginId,
                outcome,
                now,
                relatedQuestionTimeout,
                runningRunId,
                cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    // Closes a question inside the queue transaction: a closed question answers idempotently for
    // the same outcome; an answer is queued as a tool return, a dismissal only to a running run.
    private static async Task<HumanQuestionResult> ResolveHumanQuestionInTransactionAsync(
        AgentDbContext data, IInputQueueOwner queue, ConversationOwner owner, Guid questionId,
        string pluginId, HumanQuestionOutcome outcome, DateTimeOffset now,
        TimeSpan? relatedQuestionTimeout, Guid? runningRunId, CancellationToken cancellationToken)
    {
        // The row is read again inside the transaction. SingleAsync throws if the question
        // disappeared after the ownership lookup.
        var row = await data.HumanQuestions.SingleAsync(item => item.Id == questionId, cancellationToken)
            .ConfigureAwait(false);
        if (row.State != HumanQuestionState.Open)
        {
            // A repeat close with the same outcome reports AlreadyAccepted, and a different
            // outcome reports Closed. Both come before the availability check, so a closed
            // question still reports its state after its session has gone.
            return SessionRowCodec.SameHumanOutcome(row, outcome)
                ? new HumanQuestionResult(ConversationCommandStatus.AlreadyAccepted, SessionRowCodec.ReadHumanQuestion(row), null)
                : new HumanQuestionResult(ConversationCommandStatus.Closed, SessionRowCodec.ReadHumanQuestion(row),
                    "The question is already closed.");
        }
        if (!await ConversationAvailableAsync(data, owner, cancellationToken).ConfigureAwait(false))
        {
            return new HumanQuestionResult(ConversationCommandStatus.Unavailable, SessionRowCodec.ReadHumanQuestion(row),
                "The question's session is no longer available.");
        }
        // The outcome is validated only for open questions in available sessions, and nothing has
        // been changed when Invalid is returned.
        if (SessionRowCodec.InvalidHumanOutcome(outcome) is { } problem)
            return new HumanQuestionResult(ConversationCommandStatus.Invalid, SessionRowCodec.ReadHumanQuestion(row), problem);
        SessionRowCodec.ApplyHumanOutcome(row, outcome, now);
        // The activity sequence is taken once and stamped on whichever queued input is appended
        // below.
        var sequence = await NextActivityAsync(data, owner, cancellationToken).ConfigureAwait(false);
        // The related message's deadline restarts only when no other open question points at it.
        if (row.RelatedQuestionId is { } relatedId
            && await data.ConversationMessages.SingleOrDefaultAsync(item => item.Id == relatedId, cancellationToken)
                .ConfigureAwait(false) is { QuestionState: ConversationQuestionState.Open } related
            && !await data.HumanQuestions.AnyAsync(other => other.Id != row.Id
                && other.State == HumanQuestionState.Open && other.RelatedQuestionId == relatedId, cancellationToken)
                .ConfigureAwait(false))
        {
            // For example, with now at 12:00 UTC and a five-minute timeout, the deadline becomes
            // the UTC ticks of 12:05. A null timeout clears the deadline.
            related.Deadline = relatedQuestionTimeout is { } timeout ? now.Add(timeout).UtcTicks : null;
        }
        if (outcome.State is HumanQuestionState.Answered)
        {
            // An answer becomes a tool return carrying the model text, linked to the question and
            // its invocation.
            AppendQueuedInput(data, queue, row.Id, ToolReturns.Format(row.Id, row.InvocationId, outcome.ModelText),
                new InputOrigin(InputOriginKind.ToolReturn, null, pluginId)
                    { HumanQuestionId = row.Id, InvocationId = row.InvocationId }).ActivitySequence = sequence;
        }
        else if (runningRunId is { } runId)
        {
            // A dismissal is queued only when a running run is given, and it targets that run.
            // Without one, nothing is queued, but the close is still Accepted.
            AppendQueuedInput(data, queue, row.Id, ToolReturns.FormatDismissal(row.Id, row.InvocationId),
                new InputOrigin(InputOriginKind.HumanDismissal, null, pluginId)
                    { HumanQuestionId = row.Id, InvocationId = row.InvocationId, TargetRunId = runId }).ActivitySequence = sequence;
        }
        // Accepted reflects the outcome already applied to the row. The changes are saved by
        // QueueTransactionAsync.
        return new HumanQuestionResult(ConversationCommandStatus.Accepted, SessionRowCodec.ReadHumanQuestion(row), null);
    }
}
