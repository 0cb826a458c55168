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
}
