using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Source-generated JSON context for the Sessions layer state shapes.
/// </summary>
[JsonSourceGenerationOptions(Converters = new[] { typeof(RuntimePolicyJsonConverter) })]
[JsonSerializable(typeof(AgentSessionConfiguration))]
[JsonSerializable(typeof(SessionManager.RosterData))]
[JsonSerializable(typeof(Projects.Project[]))]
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
[JsonSerializable(typeof(LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
[JsonSerializable(typeof(LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
[JsonSerializable(typeof(LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
[JsonSerializable(typeof(LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
[JsonSerializable(typeof(LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
[JsonSerializable(typeof(LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
[JsonSerializable(typeof(LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
[JsonSerializable(typeof(LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
[JsonSerializable(typeof(LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
[JsonSerializable(typeof(LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
[JsonSerializable(typeof(LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
[JsonSerializable(typeof(LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
[JsonSerializable(typeof(LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
[JsonSerializable(typeof(LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
[JsonSerializable(typeof(IReadOnlyList<LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
[JsonSerializable(typeof(IReadOnlySet<LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(IReadOnlySet<LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
[JsonSerializable(typeof(IReadOnlySet<LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
[JsonSerializable(typeof(LlmReasoningLevel?), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
internal sealed partial class SessionsJson : JsonSerializerContext
{
}
