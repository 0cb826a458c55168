/*
 * Removes provider continuation state that cannot be replayed from a chat request's messages,
 * unless the client is an engine-owned continuation or the request asks to preserve it. Each
 * message's state is checked against the connection, model and the client's codec, and the caller
 * gets the request back with the number of states cleared.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Projects unbound continuation state out of a request before it reaches
/// transient client churn. Only engine-hosted clients may own conversation
/// identity; third-party providers receive the neutral transcript only.
/// </summary>
internal static class ContinuationStateProjection
{
    public static (LlmChatRequest Request, int StripCount) Project(
        LlmChatRequest request,
        LlmConnection connection,
        ILlmClient client)
    {
        // Runs before the early return, so even engine-owned clients reject a value cast outside
        // the enum.
        if (!Enum.IsDefined(request.UnboundContinuationState))
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                "Unknown unbound continuation state handling.");
        }

        if (client is IEngineOwnedContinuation
            || request.UnboundContinuationState == LlmUnboundContinuationState.Preserve)
        {
            return (request, default);
        }

        // A client exposing no codec passes null to the replayability check.
        var codec = (client as ILlmContinuationCodecSource)?.ContinuationCodec;
        var count = 0;
        var messages = new LlmChatMessage[request.Messages.Count];
        for (var index = 0; index < messages.Length; index++)
        {
            var message = request.Messages[index];
            if (message.ContinuationState is not null
                && !ProviderContinuationStateCodec.IsReplayable(
                    message,
                    connection,
                    request.ModelId,
                    codec))
            {
                message = message with { ContinuationState = null };
                count++;
            }

            messages[index] = message;
        }

        // With nothing stripped, the caller keeps its own request instance; three messages with
        // one unreplayable state yield a new request and count 1.
        return count == 0
            ? (request, default)
            : (request with { Messages = messages }, count);
    }
}
