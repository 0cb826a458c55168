/*
 * Defines a System.Text.Json source-generated serializer context for the session layer's persisted
 * and handed-off data: session configuration, roster, projects, navigation, stored sessions,
 * handoff records, native resources and several SDK inference types. The generator emits the JSON
 * metadata at compile time, so these types serialize without runtime reflection. Callers reach
 * each type through a generated property on the context, for example
 * SessionsJson.Default.SdkLlmUsage for the SDK usage type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;
using SDK = Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Session;

// A converter listed in the generation options is placed on the context's options, so
// RuntimePolicyJsonConverter is consulted wherever its type appears in any graph serialized
// through SessionsJson, not only at the root. A type must be listed here (or be reachable from a
// listed type) to serialize through this context. Types under the SDK alias get an explicit
// TypeInfoPropertyName with an Sdk prefix, which fixes the name of the generated property for
// each. The nullable and interface collection forms are registered as separate root types.
[JsonSourceGenerationOptions(Converters = [typeof(RuntimePolicyJsonConverter)])]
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
[JsonSerializable(typeof(SDK.LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
[JsonSerializable(typeof(SDK.LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
[JsonSerializable(typeof(SDK.LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
[JsonSerializable(typeof(SDK.LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
[JsonSerializable(typeof(SDK.LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
[JsonSerializable(typeof(SDK.LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(SDK.LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
[JsonSerializable(typeof(SDK.LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
[JsonSerializable(typeof(SDK.LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
[JsonSerializable(typeof(SDK.LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
[JsonSerializable(typeof(SDK.LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
[JsonSerializable(typeof(SDK.LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
[JsonSerializable(typeof(SDK.LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
[JsonSerializable(typeof(SDK.LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
[JsonSerializable(typeof(SDK.LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
[JsonSerializable(typeof(IReadOnlyList<SDK.LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
[JsonSerializable(typeof(IReadOnlySet<SDK.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(IReadOnlySet<SDK.LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
[JsonSerializable(typeof(IReadOnlySet<SDK.LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
[JsonSerializable(typeof(SDK.LlmReasoningLevel?), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
internal sealed partial class SessionsJson : JsonSerializerContext;
