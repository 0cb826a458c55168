using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Advertises behavior that a concrete inference adapter actually supports.
/// </summary>
public sealed record LlmAgentCapabilities
{
    /// <summary>
    /// Gets hosted tools the caller may declare.
    /// </summary>
    public IReadOnlySet<LlmHostedToolKind> HostedTools
    {
        // Starts as the shared empty frozen set, meaning no hosted tools are supported until an
        // adapter assigns a set.
        get;
        init;
    } = FrozenSet<LlmHostedToolKind>.Empty;

    /// <summary>
    /// Gets whether callers may declare concrete shell tools whose real host execution the caller
    /// owns.
    /// </summary>
    public InferenceSupport SupportsShellTools
    {
        // Every InferenceSupport member left unset holds the enum's default value, so each flag an
        // adapter omits reads as that default.
        get;
        init;
    }

    /// <summary>
    /// Gets the context import modes.
    /// </summary>
    public LlmAgentContextImport ContextImport
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether context can be captured.
    /// </summary>
    public InferenceSupport SupportsContextCapture
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether context can be replaced or compacted.
    /// </summary>
    public InferenceSupport SupportsContextReplacement
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether context status is reported.
    /// </summary>
    public InferenceSupport SupportsContextStatus
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether compaction handoff is supported.
    /// </summary>
    public InferenceSupport SupportsCompactionHandoff
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether native resume is supported.
    /// </summary>
    public InferenceSupport SupportsNativeResume
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether mid-run steering is supported.
    /// </summary>
    public InferenceSupport SupportsSteering
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether steering can carry attachments.
    /// </summary>
    public InferenceSupport SupportsSteeringAttachments
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether run interruption is supported.
    /// </summary>
    public InferenceSupport SupportsInterrupt
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether external tool handoff is supported.
    /// </summary>
    public InferenceSupport SupportsExternalToolHandoff
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether immediate compaction is supported.
    /// </summary>
    public InferenceSupport SupportsCompactNow
    {
        get;
        init;
    }

    /// <summary>
    /// Gets where compaction executes.
    /// </summary>
    public LlmCompactionSide CompactionSide
    {
        // Unlike the InferenceSupport flags, this member does not use the enum default; compaction
        // is reported as running on the host unless an adapter overrides it.
        get;
        init;
    } = LlmCompactionSide.Host;

    /// <summary>
    /// Gets whether fallback model chains are supported.
    /// </summary>
    public InferenceSupport SupportsFallbackModels
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether per-turn cost caps are supported.
    /// </summary>
    public InferenceSupport SupportsTurnCap
    {
        get;
        init;
    }

    /// <summary>
    /// Gets explicit resource observation support.
    /// </summary>
    public LlmOperationSupport ResourceObservation
    {
        // Explicitly initialized to Unsupported, so resource observation is off unless an adapter
        // opts in.
        get;
        init;
    } = LlmOperationSupport.Unsupported;

    /// <summary>
    /// Gets supported runtime policy patches.
    /// </summary>
    public IReadOnlySet<LlmAgentRuntimePolicyKind> SupportedRuntimePolicies
    {
        // Empty by default, so no runtime policy patch kind is advertised unless an adapter
        // assigns a set.
        get;
        init;
    } = FrozenSet<LlmAgentRuntimePolicyKind>.Empty;

    /// <summary>
    /// Gets provider-specific extension data.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData
    {
        // Unrecognized JSON members are kept here and written back as top-level members, so
        // adapter-specific flags survive a round trip.
        get;
        init;
    }
}
