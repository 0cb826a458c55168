using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// A provider-shaped JSON submission for curated capability overrides from a caller-owned backend catalog.
/// The Agent SDK merges only property names that are represented by its typed capability model.
/// </summary>
public sealed record LlmCapabilityOverrides
{
    /// <summary>Whether the provider supports response streaming.</summary>
    public InferenceSupport? SupportsStreaming
    {
        // Every property is nullable so that null can mean the submission said nothing about this
        // capability. That is distinct from an explicit InferenceSupport value. A property missing
        // from the JSON is left null.
        get;
        init;
    }

    /// <summary>Whether the provider supports final usage on streams.</summary>
    public InferenceSupport? SupportsStreamingUsage
    {
        get;
        init;
    }

    /// <summary>Whether the provider supports usage deltas.</summary>
    public InferenceSupport? SupportsUsageDeltas
    {
        get;
        init;
    }

    /// <summary>Whether the provider supports reasoning text.</summary>
    public InferenceSupport? SupportsReasoningText
    {
        get;
        init;
    }

    /// <summary>Whether the provider supports model listing.</summary>
    public InferenceSupport? SupportsModelListing
    {
        get;
        init;
    }

    /// <summary>Whether the provider supports account usage.</summary>
    public InferenceSupport? SupportsAccountUsage
    {
        get;
        init;
    }

    /// <summary>Whether the provider supports JSON schema output.</summary>
    public InferenceSupport? SupportsJsonSchema
    {
        get;
        init;
    }

    /// <summary>Whether the provider supports JSON object output.</summary>
    public InferenceSupport? SupportsJsonObject
    {
        get;
        init;
    }

    /// <summary>Supported normalized reasoning levels.</summary>
    public IReadOnlySet<LlmReasoningLevel>? ReasoningLevels
    {
        // Null means the levels were not stated. A non-null empty set is a separate, explicit
        // value.
        get;
        init;
    }

    /// <summary>Whether temperature is supported.</summary>
    public InferenceSupport? SupportsTemperature
    {
        get;
        init;
    }

    /// <summary>Whether top-p is supported.</summary>
    public InferenceSupport? SupportsTopP
    {
        get;
        init;
    }

    /// <summary>Whether top-k is supported.</summary>
    public InferenceSupport? SupportsTopK
    {
        get;
        init;
    }

    /// <summary>Whether seed is supported.</summary>
    public InferenceSupport? SupportsSeed
    {
        get;
        init;
    }

    /// <summary>Whether presence penalty is supported.</summary>
    public InferenceSupport? SupportsPresencePenalty
    {
        get;
        init;
    }

    /// <summary>Whether frequency penalty is supported.</summary>
    public InferenceSupport? SupportsFrequencyPenalty
    {
        get;
        init;
    }

    /// <summary>Maximum provider stop sequences when numeric.</summary>
    public int? MaxStopSequences
    {
        // This is an int, while MaxContextTokens is a long. Any range check on the value is not
        // made by this record.
        get;
        init;
    }

    /// <summary>Whether tool use is supported.</summary>
    public InferenceSupport? SupportsToolUse
    {
        // SupportsToolUse, SupportsAgentToolUse and SupportsAgentTurnInstructions are set
        // independently. This record does not enforce any consistency between them.
        get;
        init;
    }

    /// <summary>Whether agent sessions are supported.</summary>
    public InferenceSupport? SupportsAgentSessions
    {
        get;
        init;
    }

    /// <summary>Whether turn-scoped agent tools are supported.</summary>
    public InferenceSupport? SupportsAgentToolUse
    {
        get;
        init;
    }

    /// <summary>Whether turn-scoped agent instructions are supported.</summary>
    public InferenceSupport? SupportsAgentTurnInstructions
    {
        get;
        init;
    }

    /// <summary>Whether prompt images are supported.</summary>
    public InferenceSupport? SupportsPromptImages
    {
        get;
        init;
    }

    /// <summary>Whether prompt documents are supported.</summary>
    public InferenceSupport? SupportsPromptDocuments
    {
        get;
        init;
    }

    /// <summary>Whether tool-result images are supported.</summary>
    public InferenceSupport? SupportsToolResultImages
    {
        get;
        init;
    }

    /// <summary>Whether tool-result documents are supported.</summary>
    public InferenceSupport? SupportsToolResultDocuments
    {
        get;
        init;
    }

    /// <summary>Maximum context tokens when numeric and positive.</summary>
    public long? MaxContextTokens
    {
        // This is a long so that large context windows fit without overflow. Positivity is not
        // enforced here, so zero or negative values can still be assigned.
        get;
        init;
    }

    /// <summary>Whether service tiers are supported.</summary>
    public InferenceSupport? SupportsServiceTiers
    {
        get;
        init;
    }

    /// <summary>Unknown rate limits or scalar/array pricing metadata retained for provider-shaped projections.</summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData
    {
        // Any JSON property whose name matches none of the typed properties lands here as a raw
        // element instead of being dropped. It stays null when every field in the submission
        // matched a typed property. Record equality compares this dictionary by reference, so two
        // overrides with equal extension contents still compare unequal unless they share the
        // instance.
        get;
        init;
    }
}
