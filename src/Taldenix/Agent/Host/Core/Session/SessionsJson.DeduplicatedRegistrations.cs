/*
 * Registers the session-store types (configuration, roster data, projects, navigation, stored
 * sessions, the handoff records and native resources) and the SDK inference types with a
 * System.Text.Json source-generated context. The generator fills in the other half of the partial
 * class at compile time, adding one JsonTypeInfo property per registered type. Callers pass those
 * properties to JsonSerializer, so serialization uses generated metadata instead of reflection. A
 * type that reaches the serializer without a registration here has no metadata in this context,
 * and the serializer throws for it instead of quietly falling back.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using System.Collections.Generic;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

// RuntimePolicyJsonConverter is added to the generated options, so it applies to every type this
// context serializes. For each SDK inference type, TypeInfoPropertyName sets the name of its
// generated property, for example SessionsJson.Default.SdkLlmUsage. The Sdk prefix keeps these
// names apart from other registrations that share the same simple type name. The generic and
// nullable entries need explicit names too, such as SdkIReadOnlyListLlmAttachment and
// SdkNullableLlmReasoningLevel. These names are what callers type when they pick a type's
// metadata.
[JsonSourceGenerationOptions(Converters = [typeof(RuntimePolicyJsonConverter)])]
[JsonSerializable(typeof(AgentSessionConfiguration))]
[JsonSerializable(typeof(SessionManager.RosterData))]
[JsonSerializable(typeof(Project[]))]
[JsonSerializable(typeof(SessionsNavigation))]
[JsonSerializable(typeof(StoredSession[]))]
[JsonSerializable(typeof(SessionDisplayHandoff))]
[JsonSerializable(typeof(SessionConfigurationHandoff))]
[JsonSerializable(typeof(SessionObservationsHandoff))]
[JsonSerializable(typeof(SessionResourcesHandoff))]
[JsonSerializable(typeof(SessionProviderHandoff))]
[JsonSerializable(typeof(SessionPreparedProviderHandoff))]
[JsonSerializable(typeof(NativeResource[]))]
[JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy))]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
[JsonSerializable(typeof(IReadOnlyList<Taldenix.Agent.Sdk.Inference.LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
[JsonSerializable(typeof(IReadOnlySet<Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(IReadOnlySet<Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
[JsonSerializable(typeof(IReadOnlySet<Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
[JsonSerializable(typeof(Taldenix.Agent.Sdk.Inference.LlmReasoningLevel?), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
internal sealed partial class SessionsJson : JsonSerializerContext
{
}
