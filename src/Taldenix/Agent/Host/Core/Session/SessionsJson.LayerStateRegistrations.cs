using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.LLM;
using LlmProviderCapabilities = Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities;
using LlmToolCapabilities = Taldenix.Agent.Sdk.Inference.LlmToolCapabilities;
using LlmAgentCapabilities = Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities;
using LlmOperationSupport = Taldenix.Agent.Sdk.Inference.LlmOperationSupport;
using LlmUsage = Taldenix.Agent.Sdk.Inference.LlmUsage;
using LlmContextMeasurementSource = Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource;
using LlmAgentContextStatus = Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus;
using LlmAgentContextImport = Taldenix.Agent.Sdk.Inference.LlmAgentContextImport;
using LlmAgentOwnership = Taldenix.Agent.Sdk.Inference.LlmAgentOwnership;
using LlmAgentRuntimePolicyKind = Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind;
using LlmReasoningLevel = Taldenix.Agent.Sdk.Inference.LlmReasoningLevel;
using LlmToolChoiceMode = Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode;
using LlmOutputLimitEnforcement = Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement;
using LlmBinaryKind = Taldenix.Agent.Sdk.Inference.LlmBinaryKind;
using LlmAttachment = Taldenix.Agent.Sdk.Inference.LlmAttachment;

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
