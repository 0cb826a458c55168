/*
 * Declares a System.Text.Json serialization context for session-related data: agent session
 * configuration, the session manager's roster, projects, navigation, stored sessions, the handoff
 * records, native resources, and a set of inference SDK types. Each type named in a
 * JsonSerializable attribute gets source-generated metadata, exposed as a property on
 * SessionsJson.Default. That property is passed to JsonSerializer in place of reflection-based
 * serialization. A type missing from the list has no metadata in this context, so a newly
 * persisted type needs its own attribute here, including any collection or nullable form used at
 * the top level of a call.
 */
namespace Taldenix.Agent.Host.Core.Session;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent;

// RuntimePolicyJsonConverter is registered in the context's options, so it handles its target type
// wherever that type occurs inside any listed type, not only at the top level.
// TypeInfoPropertyName sets the name of the generated property, so the SDK inference types are
// reached under names such as SdkLlmUsage rather than their bare type names. The generic
// collection and nullable entries get readable names the same way, such as
// SdkIReadOnlySetLlmReasoningLevel and SdkNullableLlmReasoningLevel. Code that looks up these
// properties must use exactly these strings.
[JsonSourceGenerationOptions(Converters = [typeof(RuntimePolicyJsonConverter)])]
[JsonSerializable(typeof(AgentSessionConfiguration))]
[JsonSerializable(typeof(SessionManager.RosterData))]
[JsonSerializable(typeof(Taldenix.Agent.Host.Core.Projects.Project[]))]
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
internal sealed partial class SessionsJson : JsonSerializerContext;
