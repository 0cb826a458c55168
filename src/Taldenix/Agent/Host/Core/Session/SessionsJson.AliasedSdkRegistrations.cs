using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Inference.Connect.LLM;
using LlmAgentContextImport = Taldenix.Agent.Sdk.Inference.LlmAgentContextImport;
using LlmAgentContextStatus = Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus;
using LlmAgentOwnership = Taldenix.Agent.Sdk.Inference.LlmAgentOwnership;
using LlmAgentRuntimePolicyKind = Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind;
using LlmAttachment = Taldenix.Agent.Sdk.Inference.LlmAttachment;
using LlmBinaryKind = Taldenix.Agent.Sdk.Inference.LlmBinaryKind;
using LlmContextMeasurementSource = Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource;
using LlmOperationSupport = Taldenix.Agent.Sdk.Inference.LlmOperationSupport;
using LlmOutputLimitEnforcement = Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement;
using LlmProviderCapabilities = Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities;
using LlmReasoningLevel = Taldenix.Agent.Sdk.Inference.LlmReasoningLevel;
using LlmToolChoiceMode = Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode;
using LlmAgentCapabilities = Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities;
using LlmUsage = Taldenix.Agent.Sdk.Inference.LlmUsage;
using SdkLlmToolCapabilities = Taldenix.Agent.Sdk.Inference.LlmToolCapabilities;

namespace Taldenix.Agent.Host.Core.Session;

// Source-generated JSON metadata for stored sessions, their configuration, projects, navigation
// and handoff records, so they can be written and read back without runtime reflection. A type not
// listed here has no generated metadata, so serializing it through this context fails unless
// another registered type already reaches it as a member. The SDK inference types get
// TypeInfoPropertyName values with an "Sdk" prefix so their generated properties cannot clash with
// same-named types from Taldenix.Inference.Connect.LLM, which is also imported. That includes
// IReadOnlyList, IReadOnlySet and nullable forms, whose default generated names would otherwise be
// ambiguous. Renaming one of these changes the property name that callers use to reach its
// metadata. RuntimePolicyJsonConverter is applied to every type in this context, so any property
// of the type it handles uses its format, and stored sessions depend on that format staying
// stable.
[JsonSourceGenerationOptions(Converters =
[
    typeof(RuntimePolicyJsonConverter)
])]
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
[JsonSerializable(typeof(SdkLlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
[JsonSerializable(typeof(LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
[JsonSerializable(typeof(IReadOnlyList<LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
[JsonSerializable(typeof(IReadOnlySet<LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
[JsonSerializable(typeof(IReadOnlySet<LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
[JsonSerializable(typeof(IReadOnlySet<LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
[JsonSerializable(typeof(LlmReasoningLevel?), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
internal sealed partial class SessionsJson : JsonSerializerContext;
