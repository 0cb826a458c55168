/*
 * Supplies compile-time System.Text.Json metadata for everything the session layer stores or hands
 * off: session configuration, the roster, projects, navigation, stored sessions, the handoff
 * records, native resources, and the SDK inference types they carry. Callers pass
 * SessionsJson.Default, or one of its generated typed properties, to JsonSerializer instead of
 * relying on reflection. Each root type given to the serializer through this context must appear
 * in the attribute list, while types reachable from those roots get metadata generated along with
 * them. The options below apply to every listed type, so a change there alters the JSON format of
 * all stored session data at once.
 */
#nullable enable

using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Inference.Connect.LLM;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using LlmAttachment = Taldenix.Agent.Sdk.Inference.LlmAttachment;
using LlmReasoningLevel = Taldenix.Agent.Sdk.Inference.LlmReasoningLevel;
using LlmToolChoiceMode = Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode;
using LlmUsage = Taldenix.Agent.Sdk.Inference.LlmUsage;

namespace Taldenix.Agent.Host.Core.Session
{
    // The options use the General defaults, so property names are written as declared and matched
    // case-sensitively. With UseStringEnumConverter false, enums such as LlmReasoningLevel are
    // written as numbers. Renaming an enum member leaves existing JSON readable, but renumbering
    // one changes what stored values mean. RuntimePolicyJsonConverter is registered for the whole
    // context, so it applies wherever its type occurs. The Sdk-prefixed TypeInfoPropertyName
    // values set the names of the generated accessors, for example SdkLlmUsage or
    // SdkNullableLlmReasoningLevel. This keeps aliased SDK types and constructed generics like
    // IReadOnlySet<LlmToolChoiceMode> under predictable property names.
    [JsonSourceGenerationOptions(JsonSerializerDefaults.General, UseStringEnumConverter = false, Converters = new[]{typeof(global::Taldenix.Agent.Host.Core.Agent.RuntimePolicyJsonConverter)})]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionManager.RosterData))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Projects.Project[]))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionsNavigation))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionDisplayHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionConfigurationHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionResourcesHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionProviderHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionPreparedProviderHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.NativeResource[]))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
    [JsonSerializable(typeof(IReadOnlyList<LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
    [JsonSerializable(typeof(IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
    [JsonSerializable(typeof(IReadOnlySet<LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
    [JsonSerializable(typeof(IReadOnlySet<LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
    [JsonSerializable(typeof(LlmReasoningLevel?), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
    internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
