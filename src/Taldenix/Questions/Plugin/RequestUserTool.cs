/*
 * Handles the request_user tool. It refuses calls that carry an originating session, validates the
 * input and links an optional related question. It also refuses a new question while the session
 * already has one waiting, then asks the session manager and shows the card. Two guards cover the
 * waiting case: an in-memory set for asks in progress and a check of the stored open questions.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Questions.Plugin;

internal sealed class RequestUserTool(ISessionManager sessions, QuestionCards cards)
    : IAgentToolHandler
{
    internal const string Id = "request_user";
    internal const string WorkerRefused =
        "Only a top-level session can ask the user. Workers must send a question to their recorded parent first.";
    internal const string RelatedRefused =
        "relatedQuestionId must identify an open question from this parent's worker to this parent.";
    internal const string AlreadyWaiting =
        "A question is already waiting for the user in this session. Wait for its answer, or ask in your ordinary reply.";
    private readonly Lock gate = new();
    /// <summary>
    /// Holds the owner session ids that have an ask in progress, guarded by gate. The lock covers
    /// only Add and Remove, because awaits cannot run inside it.
    /// </summary>
    private readonly HashSet<Guid> asking = [];

    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input,
        AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (context.OriginatingSessionId is not null)
            return AgentToolResult.Error(WorkerRefused);
        if (QuestionRequest.Parse(input) is not { } parsed)
            return AgentToolResult.Error(QuestionRequest.InvalidInput);
        var (request, relatedId) = parsed;
        var source = new ConversationCommandSource(context.Owner, context.RunId, context.InvocationId);
        // The related id must be among the questions the session manager returns for this source.
        // Its sender, recipient and text are copied into the payload.
        if (relatedId is { } related)
        {
            var reference = (await sessions.ReadQuestionsAsync(source, cancellationToken)
                .ConfigureAwait(false))
                .FirstOrDefault(candidate => candidate.Id == related);
            if (reference is null)
                return AgentToolResult.Error(RelatedRefused);
            request = request with
            {
                RelatedQuestion = new RelatedQuestion(
                    reference.Id,
                    reference.Source.Owner.Id,
                    reference.Recipient.Id,
                    reference.Text)
            };
        }
        lock (gate)
        {
            // A second concurrent call from the same session fails here before any read. The
            // finally below releases the id whether the ask succeeds, fails or throws.
            if (!asking.Add(context.Owner.Id))
                return AgentToolResult.Error(AlreadyWaiting);
        }
        HumanQuestionResult? outcome;
        try
        {
            var open = await sessions.ReadOpenHumanQuestionsAsync(cancellationToken)
                .ConfigureAwait(false);
            // An open question from the same run and invocation does not block, so repeating that
            // tool call reaches AskHumanAsync again.
            if (open.Any(question => question.SessionId == context.Owner.Id &&
                (question.RunId != context.RunId ||
                 question.InvocationId != context.InvocationId)))
                return AgentToolResult.Error(AlreadyWaiting);
            outcome = await sessions.AskHumanAsync(source, request.ToPayload(), relatedId,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lock (gate)
                asking.Remove(context.Owner.Id);
        }
        HumanQuestionSnapshot? question = null;
        // Both Accepted and AlreadyAccepted show the card. Any other status, or a missing
        // question, is returned as an error.
        if (outcome is { Status: ConversationCommandStatus.Accepted or ConversationCommandStatus.AlreadyAccepted } and
            { Question: { } accepted })
            question = accepted;
        if (question is null)
            return AgentToolResult.Error(outcome!.Diagnostic ??
                $"The question was refused as {outcome.Status}.");
        await cards.ShowAsync(question, cancellationToken).ConfigureAwait(false);
        return AgentToolResult.Ok($"Question opened. Question id: {question.Id}.");
    }
}
