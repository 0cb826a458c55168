#pragma warning disable IL2026,IL3050
namespace Taldenix.Agent.Host.Core.Session;

using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Inference.Connect.LLM;
using LlmUsage = Taldenix.Agent.Sdk.Inference.LlmUsage;
using LlmAgentContextStatus = Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus;
using LlmAgentContextImport = Taldenix.Agent.Sdk.Inference.LlmAgentContextImport;
using LlmAgentCapabilities = Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities;
using LlmAgentRuntimePolicyKind = Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind;
using LlmAgentOwnership = Taldenix.Agent.Sdk.Inference.LlmAgentOwnership;
using LlmAttachment = Taldenix.Agent.Sdk.Inference.LlmAttachment;
using LlmBinaryKind = Taldenix.Agent.Sdk.Inference.LlmBinaryKind;
using LlmContextMeasurementSource = Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource;
using LlmOperationSupport = Taldenix.Agent.Sdk.Inference.LlmOperationSupport;
using LlmOutputLimitEnforcement = Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement;
using LlmProviderCapabilities = Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities;
using LlmReasoningLevel = Taldenix.Agent.Sdk.Inference.LlmReasoningLevel;
using LlmToolCapabilities = Taldenix.Agent.Sdk.Inference.LlmToolCapabilities;
using LlmToolChoiceMode = Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode;
using static SessionManager;

// The converter listed in the options joins every options instance this context creates, so
// RuntimePolicyJsonConverter takes over any type it reports it can convert, wherever that type
// appears in the graph. The generator names each type-info property after the type's simple name.
// The Sdk-prefixed TypeInfoPropertyName values give the aliased SDK types their own names, which
// keeps them from clashing with any same-named type the generator also reaches. The generic names
// also need explicit property names: the IReadOnlyList, IReadOnlySet and nullable enum entries
// would otherwise get generator-built names. Registering those interface and nullable forms lets
// properties declared with those exact types get metadata of their own.
[JsonSourceGenerationOptions(
    Converters = [typeof(RuntimePolicyJsonConverter)])]
[JsonSerializable(typeof(AgentSessionConfiguration))]
[JsonSerializable(typeof(RosterData))]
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
internal sealed partial class SessionsJson : JsonSerializerContext
{
}
