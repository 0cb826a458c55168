using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Describes capabilities supported by a provider/profile, independent of an
/// individual model's narrower limits.
/// </summary>
public sealed record LlmProviderCapabilities
{
    /// <summary>
    /// Gets how the provider or transport enforces maximum output tokens.
    /// </summary>
    public LlmOutputLimitEnforcement OutputLimitEnforcement { get; init; }

    /// <summary>
    /// Gets whether the profile supports streamed responses.
    /// </summary>
    public InferenceSupport SupportsStreaming { get; init; }
    /// <summary>
    /// Gets whether streamed completion formats can report final token-usage totals.
    /// </summary>
    public InferenceSupport SupportsStreamingUsage { get; init; }
    /// <summary>
    /// Gets whether provider responses can include incremental request/account usage snapshots.
    /// </summary>
    public InferenceSupport SupportsUsageDeltas { get; init; }
    /// <summary>
    /// Gets whether provider responses can expose reasoning or thinking text.
    /// </summary>
    public InferenceSupport SupportsReasoningText { get; init; }

    /// <summary>
    /// Gets whether the profile can list available models.
    /// </summary>
    public InferenceSupport SupportsModelListing { get; init; }
    /// <summary>
    /// Gets whether the profile can fetch account or service usage telemetry.
    /// </summary>
    public InferenceSupport SupportsAccountUsage { get; init; }
    /// <summary>
    /// Gets whether the profile supports strict JSON Schema structured output.
    /// </summary>
    public InferenceSupport SupportsJsonSchema { get; init; }
    /// <summary>
    /// Gets whether the profile supports loose JSON object output.
    /// </summary>
    public InferenceSupport SupportsJsonObject { get; init; }
    /// <summary>
    /// Gets provider-managed prompt-cache capabilities.
    /// </summary>
    public LlmPromptCacheCapabilities PromptCache { get; init; } = new();
    /// <summary>
    /// Gets whether callers can explicitly create and retain provider-side cached content.
    /// </summary>
    /// <remarks>Provider-managed prompt cache is independent and may be supported without this explicit cache-lifecycle operation.</remarks>
    public InferenceSupport SupportsExplicitCache { get; init; }
    /// <summary>
    /// Gets reasoning levels users can select, including <see cref="LlmReasoningLevel.None"/> when disabling reasoning is supported.
    /// </summary>
    public IReadOnlySet<LlmReasoningLevel> ReasoningLevels { get; init; } = FrozenSet<LlmReasoningLevel>.Empty;
    /// <summary>
    /// Gets whether the profile accepts any non-zero reasoning mode.
    /// </summary>
    public bool SupportsReasoning => ReasoningLevels.Any(level => level != LlmReasoningLevel.None);
    /// <summary>
    /// Gets service tiers users can select.
    /// </summary>
    public IReadOnlySet<LlmServiceTier> ServiceTiers { get; init; } = FrozenSet<LlmServiceTier>.Empty;
    /// <summary>
    /// Gets positive agent counts users can select, such as multiple responses per model call.
    /// </summary>
    public IReadOnlyList<int> AgentCounts { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Gets whether provider supports temperature sampling.
    /// </summary>
    public InferenceSupport SupportsTemperature { get; init; }
    /// <summary>
    /// Gets whether provider supports nucleus sampling.
    /// </summary>
    public InferenceSupport SupportsTopP { get; init; }
    /// <summary>
    /// Gets whether provider supports top-k sampling as a first-class parameter.
    /// </summary>
    public InferenceSupport SupportsTopK { get; init; }
    /// <summary>
    /// Gets whether provider supports reproducible-output seeding.
    /// </summary>
    public InferenceSupport SupportsSeed { get; init; }
    /// <summary>
    /// Gets whether provider supports a presence penalty.
    /// </summary>
    public InferenceSupport SupportsPresencePenalty { get; init; }
    /// <summary>
    /// Gets whether provider supports a frequency penalty.
    /// </summary>
    public InferenceSupport SupportsFrequencyPenalty { get; init; }
    /// <summary>
    /// Gets the maximum supported stop sequences per request.
    /// </summary>
    /// <remarks>A zero count with known support means the parameter is supported but callers must not supply any values.</remarks>
    public int MaxStopSequences { get; init; }
    /// <summary>
    /// Gets whether the provider/profile supports user-defined function calling.
    /// </summary>
    public InferenceSupport SupportsToolUse { get; init; }
    /// <summary>
    /// Gets whether the provider/profile supports shell or command-process tools.
    /// </summary>
    public InferenceSupport SupportsShellTools { get; init; }
    /// <summary>
    /// Gets detailed custom function and parallel tool-call capabilities.
    /// </summary>
    public LlmToolCapabilities Tools { get; init; } = new();
    /// <summary>
    /// Gets hosted tools the profile can expose.
    /// </summary>
    public IReadOnlySet<LlmHostedToolKind> HostedTools { get; init; } = FrozenSet<LlmHostedToolKind>.Empty;

    /// <summary>
    /// Gets whether the profile supports agent sessions.
    /// </summary>
    public InferenceSupport SupportsAgentSessions { get; init; }
    /// <summary>
    /// Gets whether <see cref="LlmAgentRequest"/> can drive a provider/host tool loop.
    /// </summary>
    public InferenceSupport SupportsAgentToolUse { get; init; }
    /// <summary>
    /// Gets whether a turn can override or replace the persistent instruction layer.
    /// </summary>
    public InferenceSupport SupportsAgentTurnInstructions { get; init; }
    /// <summary>
    /// Gets detailed agent session/event capabilities.
    /// </summary>
    public LlmAgentCapabilities Agent { get; init; } = new();

    /// <summary>
    /// Gets whether the profile supports image-media binary inputs in prompt parts.
    /// </summary>
    public InferenceSupport SupportsPromptImages { get; init; }
    /// <summary>
    /// Gets whether the profile supports document-media binary inputs in prompt parts.
    /// </summary>
    public InferenceSupport SupportsPromptDocuments { get; init; }
    /// <summary>
    /// Gets whether the profile supports file references and provider-managed file IDs.
    /// </summary>
    public InferenceSupport SupportsFileReferences { get; init; }
    /// <summary>
    /// Gets detailed file capabilities.
    /// </summary>
    public LlmFileCapabilities Files { get; init; } = new();

    /// <summary>
    /// Gets unknown extension properties from provider/account APIs.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement> ExtensionData { get; init; }
}
