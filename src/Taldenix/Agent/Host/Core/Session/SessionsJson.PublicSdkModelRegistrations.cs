/*
 * Declares a compile-time JSON serialization context for session configuration, the session
 * roster, projects, navigation, stored sessions, handoff records, native resources and the public
 * SDK inference models. Each JsonSerializable attribute makes the System.Text.Json source
 * generator emit metadata for that type on this partial class. Callers then pass the generated
 * type info to JsonSerializer, so these types are read and written without runtime reflection.
 */
namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sdk = Taldenix.Agent.Sdk.Inference;


// RuntimePolicyJsonConverter is registered for the whole context, so it takes part whenever a type
// it handles is reached during serialization, including as a nested property. Only types listed
// here, or reachable from them, get generated metadata. Serializing anything else through this
// context needs a new attribute. TypeInfoPropertyName sets the name of the generated accessor; for
// example, Sdk.LlmUsage is exposed as SessionsJson.Default.SdkLlmUsage rather than being named
// from its simple type name. The nullable LlmReasoningLevel and the list and set interfaces get
// their own entries because each constructed type needs separate metadata.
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
  
  // Public SDK models
  [JsonSerializable(typeof(Sdk.LlmUsage), TypeInfoPropertyName="SdkLlmUsage")]
  [JsonSerializable(typeof(Sdk.LlmAgentContextStatus), TypeInfoPropertyName="SdkLlmAgentContextStatus")]
  [JsonSerializable(typeof(Sdk.LlmAgentCapabilities), TypeInfoPropertyName="SdkLlmAgentCapabilities")]
  [JsonSerializable(typeof(Sdk.LlmAgentContextImport), TypeInfoPropertyName="SdkLlmAgentContextImport")]
  [JsonSerializable(typeof(Sdk.LlmAgentOwnership), TypeInfoPropertyName="SdkLlmAgentOwnership")]
  [JsonSerializable(typeof(Sdk.LlmAgentRuntimePolicyKind), TypeInfoPropertyName="SdkLlmAgentRuntimePolicyKind")]
  [JsonSerializable(typeof(Sdk.LlmAttachment), TypeInfoPropertyName="SdkLlmAttachment")]
  [JsonSerializable(typeof(Sdk.LlmBinaryKind), TypeInfoPropertyName="SdkLlmBinaryKind")]
  [JsonSerializable(typeof(Sdk.LlmContextMeasurementSource), TypeInfoPropertyName="SdkLlmContextMeasurementSource")]
  [JsonSerializable(typeof(Sdk.LlmOperationSupport), TypeInfoPropertyName="SdkLlmOperationSupport")]
  [JsonSerializable(typeof(Sdk.LlmOutputLimitEnforcement), TypeInfoPropertyName="SdkLlmOutputLimitEnforcement")]
  [JsonSerializable(typeof(Sdk.LlmProviderCapabilities), TypeInfoPropertyName="SdkLlmProviderCapabilities")]
  [JsonSerializable(typeof(Sdk.LlmReasoningLevel), TypeInfoPropertyName="SdkLlmReasoningLevel")]
  [JsonSerializable(typeof(Sdk.LlmToolCapabilities), TypeInfoPropertyName="SdkLlmToolCapabilities")]
  [JsonSerializable(typeof(Sdk.LlmToolChoiceMode), TypeInfoPropertyName="SdkLlmToolChoiceMode")]
  [JsonSerializable(typeof(IReadOnlyList<Sdk.LlmAttachment>), TypeInfoPropertyName="SdkIReadOnlyListLlmAttachment")]
  [JsonSerializable(typeof(IReadOnlySet<Sdk.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName="SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
  [JsonSerializable(typeof(IReadOnlySet<Sdk.LlmReasoningLevel>), TypeInfoPropertyName="SdkIReadOnlySetLlmReasoningLevel")]
  [JsonSerializable(typeof(IReadOnlySet<Sdk.LlmToolChoiceMode>), TypeInfoPropertyName="SdkIReadOnlySetLlmToolChoiceMode")]
  [JsonSerializable(typeof(Sdk.LlmReasoningLevel?), TypeInfoPropertyName="SdkNullableLlmReasoningLevel")]
  internal sealed partial class SessionsJson : JsonSerializerContext
  {
  }
