/*
 * Supplies build-time System.Text.Json metadata for session, roster, project, navigation, handoff
 * and inference types, so serializing them does not rely on runtime reflection. The partial class
 * holds no code; the source generator fills in its members from the attributes. Each
 * JsonSerializable entry yields a typed metadata property that callers pass to JsonSerializer, and
 * a type not listed here has no metadata in this context. Options set on the class apply to every
 * type it serves.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Session
{
  // The converter listed here is registered for the whole context, so each registered type that
  // contains a value it handles is written through it. The explicit TypeInfoPropertyName values
  // give the generated metadata properties fixed, distinct names with an Sdk prefix. Without them,
  // the generator names each property after the type's simple name, and two registered types
  // sharing a simple name across the imported namespaces would clash. Nullable and generic forms
  // get their own readable names the same way, for example SdkNullableLlmReasoningLevel.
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
  internal sealed partial class SessionsJson : JsonSerializerContext
  {
  }
}
