using System.Text.Json.Serialization;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Invocation-scoped capability datum for one agent turn.
/// </summary>
public partial record LlmAgentCapabilities
{
    /// <summary>
    /// Assigned callback lineage that reconstructs exact authority after continuation.
    /// A turn without it has no client tools, threads, or shell callback.
    /// </summary>
    public LlmAgentCallbackScope? CallbackScope { get; init; }
    public IReadOnlySet<LlmHostedToolKind> HostedTools { get; init; } = new HashSet<LlmHostedToolKind>();
    public InferenceSupport SupportsShellTools { get; init; }
    public LlmAgentContextImport ContextImport { get; init; }
    public InferenceSupport SupportsContextCapture { get; init; }
    public InferenceSupport SupportsContextReplacement { get; init; }
    public InferenceSupport SupportsContextStatus { get; init; }
    public InferenceSupport SupportsCompactionHandoff { get; init; }
    public InferenceSupport SupportsNativeResume { get; init; }
    public InferenceSupport SupportsSteering { get; init; }
    public InferenceSupport SupportsSteeringAttachments { get; init; }
    public InferenceSupport SupportsInterrupt { get; init; }
    public InferenceSupport SupportsExternalToolHandoff { get; init; }
    public InferenceSupport SupportsCompactNow { get; init; }
    public LlmCompactionSide CompactionSide { get; init; }
    public InferenceSupport SupportsFallbackModels { get; init; }
    public InferenceSupport SupportsTurnCap { get; init; }
    public LlmOperationSupport ResourceObservation { get; init; }
    public IReadOnlySet<LlmAgentRuntimePolicyKind> SupportedRuntimePolicies { get; init; } = new HashSet<LlmAgentRuntimePolicyKind>();
    /// <summary>How rich tool results travel on this agent lane.</summary>
    internal LlmRichContentSupported RichContentSupported { get; init; } = new();

    /// <summary>True when the lane declares no agent operation at all.</summary>
    internal bool IsNone =>
        HostedTools.Count == 0 && SupportedRuntimePolicies.Count == 0 &&
        new[]
        {
            SupportsShellTools, SupportsContextCapture, SupportsContextReplacement, SupportsContextStatus,
            SupportsCompactionHandoff, SupportsNativeResume, SupportsSteering, SupportsSteeringAttachments,
            SupportsInterrupt, SupportsExternalToolHandoff, SupportsCompactNow, SupportsFallbackModels, SupportsTurnCap
        }.All(support => support != InferenceSupport.Supported);

    /// <summary>Steering with attachments is only declared together with steering.</summary>
    internal void Validate()
    {
        if (SupportsSteeringAttachments == InferenceSupport.Supported && SupportsSteering != InferenceSupport.Supported)
            throw new InvalidOperationException("An agent lane cannot steer with attachments without steering.");
    }
}
