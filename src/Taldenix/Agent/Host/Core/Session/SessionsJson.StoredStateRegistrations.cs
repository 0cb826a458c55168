/*
 * Declares SessionsJson, a System.Text.Json source-generated serializer context. It supplies
 * compile-time metadata for the session host's data: agent session configuration, roster data,
 * projects, navigation, stored sessions, the handoff records, native resources, context policy and
 * a set of SDK inference types. Callers hand its type-info properties to JsonSerializer so these
 * types are read and written without runtime reflection. Every registered type shares the options
 * declared on the class.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session
{
    // The converter listed here becomes part of the context's generated options, so
    // RuntimePolicyJsonConverter handles its type wherever that type appears in any registered
    // graph. Each JsonSerializable entry makes the source generator emit a type-info property on
    // this context, named after the type unless TypeInfoPropertyName overrides it. The
    // Sdk-prefixed names keep the SDK inference types from clashing with any other same-named
    // type, because two properties cannot share a name. The set, list and nullable entries get
    // their own properties, so those shapes can be serialized directly. The class body stays empty
    // because the generator supplies its members.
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
}
