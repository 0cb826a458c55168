/*
 * Describes a tool's capabilities: the set of choice modes it accepts (empty by default) and three
 * support flags that start as Unknown.
 */
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmToolCapabilities
{
    public IReadOnlySet<LlmToolChoiceMode> ChoiceModes { get; init; } = FrozenSet<LlmToolChoiceMode>.Empty;
    public InferenceSupport SupportsParallelCalls { get; init; } = InferenceSupport.Unknown;
    public InferenceSupport SupportsParallelCallControl { get; init; } = InferenceSupport.Unknown;
    public InferenceSupport SupportsArgumentStreaming { get; init; } = InferenceSupport.Unknown;

    /// <summary>
    /// System.Text.Json puts JSON properties that match no other member here.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
