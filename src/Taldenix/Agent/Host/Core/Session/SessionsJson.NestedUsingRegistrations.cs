/*
 * Supplies System.Text.Json with serialization metadata generated at compile time for the session
 * host's persisted and handed-off data: session configuration, the roster, projects, navigation,
 * stored sessions, the handoff payloads, native resources and the inference SDK's agent,
 * capability and attachment types. Callers pass the context, or one of its generated type-info
 * properties, to JsonSerializer, which then reads and writes these types without runtime
 * reflection. The class body is empty because the source generator emits the members of this
 * partial class from the attributes.
 */
namespace Taldenix.Agent.Host.Core.Session
{
    using Taldenix.Agent.Host.Core.Agent;
    using Taldenix.Agent.Host.Core.Projects;
    using Taldenix.Agent.Host.Core.Session;
    using Taldenix.Agent.Host.Sessions.Handoff;
    using Taldenix.Agent.Sdk.Inference;
    using Taldenix.Inference.Connect.LLM;
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    // The converter named in the options is registered for every type this context serializes, so
    // runtime-policy values use that converter's format throughout. A type that reaches
    // JsonSerializer through this context without being generated here has no metadata, and the
    // call fails. TypeInfoPropertyName replaces the generated property's default name, which comes
    // from the type, so the SDK types are exposed as SessionsJson.Default.SdkLlmUsage and so on.
    // Generic and nullable types get names such as SdkIReadOnlySetLlmReasoningLevel and
    // SdkNullableLlmReasoningLevel.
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
    [JsonSerializable(typeof(LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
    [JsonSerializable(typeof(LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
    [JsonSerializable(typeof(LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
    [JsonSerializable(typeof(LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
    [JsonSerializable(typeof(LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
    [JsonSerializable(typeof(LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
    [JsonSerializable(typeof(LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
    [JsonSerializable(typeof(LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
    [JsonSerializable(typeof(LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
    [JsonSerializable(typeof(LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
    [JsonSerializable(typeof(LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
    [JsonSerializable(typeof(LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
    [JsonSerializable(typeof(LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
    [JsonSerializable(typeof(LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
    [JsonSerializable(typeof(LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
    [JsonSerializable(typeof(IReadOnlyList<LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
    [JsonSerializable(typeof(IReadOnlySet<LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
    [JsonSerializable(typeof(IReadOnlySet<LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
    [JsonSerializable(typeof(IReadOnlySet<LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
    [JsonSerializable(typeof(LlmReasoningLevel?), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
    internal sealed partial class SessionsJson : JsonSerializerContext;
}
