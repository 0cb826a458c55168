/*
 * Declares what a Qwen model runtime must offer: loading a model pack onto a named backend,
 * reporting what got loaded, shaping sampling for a structured output format, estimating prompt
 * size and streaming chat replies.
 */
using Taldenix.Inference.Tensor.Common;
using TensorSharp.Runtime;
using TensorSharp.Server;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

interface IQwenModelRuntime : IDisposable
{
    /// <summary>
    /// Nullable, so an implementation can report no known context length.
    /// </summary>
    int? ContextLength { get; }
    string? LoadedBackend { get; }
    string? Architecture { get; }
    TensorExpertPlacement ExpertPlacement { get; }
    bool VisionEncoderLoaded { get; }

    Task LoadAsync(TensorModelPackDefinition definition, TensorModelPackLease lease, string backend, CancellationToken cancellationToken);

    void Unload();

    void ApplyGrammar(SamplingConfig sampling, StructuredOutputFormat format, bool enableThinking);

    /// <summary>
    /// The nullable result lets an implementation give no estimate instead of a count.
    /// </summary>
    int? EstimatePromptTokens(List<ChatMessage> messages, List<ToolFunction>? tools, bool enableThinking);

    IAsyncEnumerable<ChatStreamUpdate> StreamAsync(
        ChatSession session,
        List<ChatMessage> messages,
        int maxTokens,
        SamplingConfig sampling,
        List<ToolFunction>? tools,
        bool enableThinking,
        CancellationToken cancellationToken);
}
