/*
 * Declares a System.Text.Json source-generated serializer context for the host's session data:
 * agent session configuration, roster data, projects, navigation state, stored sessions, the
 * various session handoff records, native resources and the inference types they carry. The class
 * body is empty because the source generator fills in this partial class with type metadata for
 * each type listed in the attributes. Callers can pass the generated metadata to JsonSerializer
 * instead of relying on runtime reflection.
 */
using System.Collections.Generic;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk.Inference;
using InferProto = Taldenix.Inference.Connect.LLM;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Session;

// RuntimePolicyJsonConverter is set in the context-wide options, so every generated type in this
// context uses it for any value it can convert. The SDK inference types each get a
// TypeInfoPropertyName with an "Sdk" prefix, which renames the generated metadata property. For
// example, the metadata for LlmUsage is exposed as SdkLlmUsage instead of a name derived from its
// simple type name. The interface collections and the nullable reasoning level are listed
// separately because the generator only emits metadata for the exact types named here.
[JsonSourceGenerationOptions(Converters = new[] { typeof(RuntimePolicyJsonConverter) })]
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
[JsonSerializable(typeof(InferProto.LlmAgentContextPolicy))]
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
internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
}
