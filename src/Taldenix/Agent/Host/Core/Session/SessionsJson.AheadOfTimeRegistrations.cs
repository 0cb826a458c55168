namespace Taldenix.Agent.Host.Core.Session;

using System.Text.Json.Serialization;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Sdk = Taldenix.Agent.Sdk.Inference;

/// <summary>
/// AOT-compatible source-generated JSON context for session persistence.
/// </summary>
[JsonSourceGenerationOptions(
    Converters = [typeof(Agent.RuntimePolicyJsonConverter)])]
[JsonSerializable(typeof(AgentSessionConfiguration))]
[JsonSerializable(typeof(SessionManager.RosterData))]
[JsonSerializable(typeof(Project[]))]
[JsonSerializable(typeof(SessionsNavigation))]
[JsonSerializable(typeof(StoredSession[]))]
[JsonSerializable(typeof(StoredSession[]))]
[JsonSerializable(typeof(SessionDisplayHandoff))]
[JsonSerializable(typeof(SessionConfigurationHandoff))]
[JsonSerializable(typeof(SessionObservationsHandoff))]
[JsonSerializable(typeof(SessionResourcesHandoff))]
[JsonSerializable(typeof(SessionProviderHandoff))]
[JsonSerializable(typeof(SessionPreparedProviderHandoff))]
[JsonSerializable(typeof(NativeResource[]))]
[JsonSerializable(typeof(LlmAgentContextPolicy))]
[JsonSerializable(typeof(Sdk.LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
[JsonSerializable(typeof(Sdk.LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
[JsonSerializable(typeof(Sdk.LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
[JsonSerializable(typeof(Sdk.LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
[JsonSerializable(typeof(Sdk.LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
[JsonSerializable(typeof(Sdk.LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(Sdk.LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
[JsonSerializable(typeof(Sdk.LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
[JsonSerializable(typeof(Sdk.LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
[JsonSerializable(typeof(Sdk.LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
[JsonSerializable(typeof(Sdk.LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
[JsonSerializable(typeof(Sdk.LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
[JsonSerializable(typeof(Sdk.LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
[JsonSerializable(typeof(Sdk.LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
[JsonSerializable(typeof(Sdk.LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
[JsonSerializable(typeof(IReadOnlyList<Sdk.LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
[JsonSerializable(typeof(IReadOnlySet<Sdk.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(IReadOnlySet<Sdk.LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
[JsonSerializable(typeof(IReadOnlySet<Sdk.LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
[JsonSerializable(typeof(Sdk.LlmReasoningLevel?), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
internal sealed partial class SessionsJson : JsonSerializerContext;
