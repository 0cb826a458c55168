/*
 * Describes what a realtime endpoint accepts: audio encodings each way, hosted tool kinds,
 * optional sample-rate lists and a support level per feature. The set properties pass input
 * through RealtimeData.Set, so a null set or an undefined enum value throws.
 */
using System.Collections.Frozen;
using Taldenix.Inference.Common.LLM;
namespace Taldenix.Inference.Common.Realtime;
/// <summary>Represents immutable sample-rate ranges, transports, VAD, tools, and support modes.</summary>
public sealed record RealtimeCapabilities
{
    /// <summary>
    /// The initializer writes the backing field directly, so an unset property is an empty frozen
    /// set, never null.
    /// </summary>
    public IReadOnlySet<RealtimeAudioEncoding> InputEncodings
    { get; init
        => field = RealtimeData.Set(value); } = FrozenSet<RealtimeAudioEncoding>.Empty;
    public IReadOnlySet<RealtimeAudioEncoding> OutputEncodings
    { get; init
        => field = RealtimeData.Set(value); } = FrozenSet<RealtimeAudioEncoding>.Empty;
    public IReadOnlySet<LlmHostedToolKind> SupportedHostedToolKinds
    { get; init
        => field = RealtimeData.Set(value); } = FrozenSet<LlmHostedToolKind>.Empty;
    /// <summary>
    /// Null stays null; a list such as [16000, 24000] is copied, so later edits to the caller's
    /// list don't show.
    /// </summary>
    public IReadOnlyList<int>? InputSampleRates
    { get; init
        => field = value is null ? null : RealtimeData.Copy(value); }
    public IReadOnlyList<int>? OutputSampleRates
    { get; init
        => field = value is null ? null : RealtimeData.Copy(value); }
    public InferenceSupport SupportsManualTurns { get; init; }
    public InferenceSupport SupportsServerVad { get; init; }
    public InferenceSupport SupportsClientTools { get; init; }
    public InferenceSupport SupportsStructuredToolOutput { get; init; }
    public InferenceSupport SupportsResumption { get; init; }
    public InferenceSupport SupportsBinaryTransport { get; init; }
    public InferenceSupport SupportsPronunciationReplacement { get; init; }
    public InferenceSupport SupportsForcedMessages { get; init; }
}
