using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.LLM;

#nullable disable

namespace Taldenix.Agent.Host.Core.Session
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(Converters = new global::System.Type[] { typeof(global::Taldenix.Agent.Host.Core.Agent.RuntimePolicyJsonConverter)})]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionManager.RosterData))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Projects.Project[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionsNavigation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionDisplayHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionConfigurationHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionResourcesHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionProviderHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionPreparedProviderHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.NativeResource[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Nullable<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
    internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
