#nullable enable
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Observes hosted tool calls in an OpenAI Responses operation and decorates its result.
/// </summary>
internal abstract class ResponsesHostedToolObserver
{
    /// <summary>
    /// Called for each streamed JSON event; it may produce extra events as hosted tool calls are
    /// seen.
    /// </summary>
    internal abstract IEnumerable<LlmStreamEvent> Observe(JsonElement root);

    internal abstract Task<IReadOnlyList<LlmStreamEvent>> CompleteAsync(
        JsonElement root, CancellationToken token);

    /// <summary>
    /// Applied to the final result once the operation has completed.
    /// </summary>
    internal abstract LlmChatResult Decorate(LlmChatResult result);
}
