using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>Optional setup-selected overrides for compile-time capability defaults.</summary>
public sealed record LlmCapabilityOverrides
{
    /// <summary>Overrides nothing.</summary>
    public static LlmCapabilityOverrides None { get; } = new();

    /// <summary>Overrides streaming support.</summary>
    public InferenceSupport? SupportsStreaming { get; init; }

    /// <summary>Overrides streamed usage support.</summary>
    public InferenceSupport? SupportsStreamingUsage { get; init; }

    /// <summary>Overrides streamed usage delta support.</summary>
    public InferenceSupport? SupportsUsageDeltas { get; init; }

    /// <summary>Overrides reasoning-text observation support.</summary>
    public InferenceSupport? SupportsReasoningText { get; init; }

    /// <summary>Overrides model-listing support.</summary>
    public InferenceSupport? SupportsModelListing { get; init; }

    /// <summary>Overrides account-usage retrieval support.</summary>
    public InferenceSupport? SupportsAccountUsage { get; init; }

    /// <summary>Overrides structured JSON-schema output support.</summary>
    public InferenceSupport? SupportsJsonSchema { get; init; }

    /// <summary>Overrides JSON-object output support.</summary>
    public InferenceSupport? SupportsJsonObject { get; init; }

    /// <summary>Overrides supported caller-selected reasoning levels.</summary>
    public IReadOnlySet<LlmReasoningLevel>? ReasoningLevels { get; init; }

    /// <summary>Overrides temperature request support.</summary>
    public InferenceSupport? SupportsTemperature { get; init; }

    /// <summary>Overrides top-p request support.</summary>
    public InferenceSupport? SupportsTopP { get; init; }

    /// <summary>Overrides top-k request support.</summary>
    public InferenceSupport? SupportsTopK { get; init; }

    /// <summary>Overrides seed request support.</summary>
    public InferenceSupport? SupportsSeed { get; init; }

    /// <summary>Overrides presence-penalty request support.</summary>
    public InferenceSupport? SupportsPresencePenalty { get; init; }

    /// <summary>Overrides frequency-penalty request support.</summary>
    public InferenceSupport? SupportsFrequencyPenalty { get; init; }

    /// <summary>Overrides the nullable stop-sequence count limit.</summary>
    public int? MaxStopSequences { get; init; }

    /// <summary>Overrides tool-use support.</summary>
    public InferenceSupport? SupportsToolUse { get; init; }

    /// <summary>Overrides provider-session support.</summary>
    public InferenceSupport? SupportsAgentSessions { get; init; }

    /// <summary>Overrides per-turn builtin-tool support.</summary>
    public InferenceSupport? SupportsAgentToolUse { get; init; }

    /// <summary>Overrides per-turn instruction replacement support.</summary>
    public InferenceSupport? SupportsAgentTurnInstructions { get; init; }

    /// <summary>Overrides prompt-image submission support.</summary>
    public InferenceSupport? SupportsPromptImages { get; init; }

    /// <summary>Overrides prompt-document submission support.</summary>
    public InferenceSupport? SupportsPromptDocuments { get; init; }

    /// <summary>Overrides tool-result image submission support.</summary>
    public InferenceSupport? SupportsToolResultImages { get; init; }

    /// <summary>Overrides tool-result document submission support.</summary>
    public InferenceSupport? SupportsToolResultDocuments { get; init; }

    /// <summary>Overrides nullable maximum context-token disclosure.</summary>
    public long? MaxContextTokens { get; init; }

    /// <summary>Overrides service-tier request support.</summary>
    public InferenceSupport? SupportsServiceTiers { get; init; }
}
