/*
 * Builds the confirmation lines for clearing a session and refreshes peer question cards. The
 * preview reads turn, pending-clear and project state under the roster gate, checks for a refusal,
 * then collects lines from the session, its workers, each participant and its waiting prompts.
 * Question publishing reads the question, and its answer when answered, then updates the owning
 * session if it is open.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
{
    // Server clear handler. Refuse if the clear cannot go ahead or another is in flight,
    // then ask every clear participant to describe itself. The composed lines go back to
    // the confirmation card.
    public async Task<ClearPreview> PreviewClearAsync(System.Guid sessionId, CancellationToken cancellationToken)
    {
        using SessionsLifetime.CommandActivity command = BeginCommand(false, false);
        // The immutable snapshot fixes the participant list before any await, so changes to Clears
        // during the awaits below do not alter this preview.
        ImmutableArray<SessionClears.Entry> participants = Clears.Snapshot();
        StoredSession[] workers = await UnarchivedWorkersOfAsync(sessionId, cancellationToken).ConfigureAwait(false);
        bool turn;
        bool pendingClear;
        System.Guid projectId;
        // The three values are read under one gate entry so they describe the same moment; a
        // session absent from the roster yields an empty project id, which participants still
        // receive.
        using (roster.Gate.EnterScope())
        {
            turn = executions.ExistingControl(sessionId)?.Running == true
                || OpenSession(sessionId)?.Busy == true;
            pendingClear = clearing.ContainsKey(sessionId);
            projectId = roster.Sessions.TryGetValue(sessionId, out StoredSession owner) ? owner.ProjectId : System.Guid.Empty;
        }
        // A refusal takes precedence over the already-clearing answer, and both return no lines.
        string? refusal = await ClearRefusalAsync(sessionId, null, cancellationToken).ConfigureAwait(false);
        if (refusal is not null) return new ClearPreview([], refusal);
        if (pendingClear) return new ClearPreview([], AlreadyClearing);
        IReadOnlyList<WaitingPrompt> discarded = await ReadWaitingPromptsAsync(sessionId, cancellationToken).ConfigureAwait(false);
        int rejected = discarded.Count;
        List<string> lines = new(1) { ClearedLine };
        if (turn) lines.Add(TurnStoppedLine);
        // For example, three workers give "3 background workers are stopped and removed." followed
        // by the WorkspacesDeleted text.
        if (workers.Length > 0) lines.Add($"{(workers.Length == 1 ? "1 background worker is stopped and removed." : $"{workers.Length} background workers are stopped and removed.")}{WorkspacesDeleted}");
        foreach (SessionClears.Entry entry in participants)
        {
            // A failing participant is logged and skipped so the others still describe themselves;
            // cancellation propagates only when this call's token was cancelled. Null or empty
            // descriptions add no line.
            try
            {
                string? said = await entry.Participant.DescribeAsync(
                    new ConversationOwner(sessionId), projectId, cancellationToken).ConfigureAwait(false);
                if (said is { Length: > 0 }) lines.Add(said);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                logger.Warning("Clear participant {FeatureId} could not describe {SessionId}: {Shape}",
                    entry.FeatureId, sessionId, ExceptionLogText.Shape(exception));
            }
        }
        if (rejected > 0) lines.Add(rejected == 1 ? "1 waiting prompt is discarded." : $"{rejected} waiting prompts are discarded.");
        return new ClearPreview(lines, null);
    }

    // Bring the open session's question card up to date. The card is in the session
    // whose transcript holds the question, which is not always the one open.
    private async Task PublishQuestionAsync(Guid? questionId)
    {
        if (questionId is not Guid id) return;
        try
        {
            Taldenix.Agent.Sdk.ConversationMessageSnapshot? question = await store
                .ReadConversationMessageAsync(id, CancellationToken.None).ConfigureAwait(false);
            if (question is null) return;
            // The answer is read only for an answered question with an outcome input; otherwise
            // the card gets no answer text.
            Taldenix.Agent.Sdk.ConversationMessageSnapshot? answer = question.QuestionState == Taldenix.Agent.Sdk.ConversationQuestionState.Answered && question.OutcomeInputId is Guid answerInput
                ? await store.ReadConversationMessageAsync(answerInput, CancellationToken.None).ConfigureAwait(false)
                : null;
            var view = new PeerQuestionView(
                question.QuestionState.GetValueOrDefault(),
                answer?.Text);
            // If the owning session is not open, nothing is shown.
            OpenSession(question.Source.Owner.Id)?.ShowPeerQuestion(question.Source.RunId, question.Source.InvocationId, view);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.Warning(exception, "Question {QuestionId} changed but its card was not told", id);
        }
    }
}
