using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for connect-owned chat,
/// tool, usage and corpus-token DTOs.
/// </summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata,
    Converters = [
        typeof(Internal.LlmAgentContextJsonConverter),
        typeof(Internal.CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>),
        typeof(Internal.CallerAuthorityConverter<LlmAgentRuntimeLoginServices>),
        typeof(Internal.CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>),
        typeof(Internal.CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>),
        typeof(Internal.CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>),
        typeof(Internal.CallerAuthorityConverter<ILlmAuthPrompt>),
    ])]
// ---------- caller-ambient / untyped JSON ----------
[JsonSerializable(typeof(JsonObject))]   // CustomFields, AdditionalModelOptions (untyped maps)
[JsonSerializable(typeof(LlmVertexCacheStaging))]

// ---------- OUTPUT types ----------
[JsonSerializable(typeof(LlmAzureConfiguration))]
[JsonSerializable(typeof(LlmAzureApiMode))]            // enum property (string value)
[JsonSerializable(typeof(LlmAzureAuthenticationMode))]
[JsonSerializable(typeof(LlmAzureCloud))]
[JsonSerializable(typeof(LlmAzureTokenAudience))]
[JsonSerializable(typeof(LlmAzureEntraConfiguration))]
[JsonSerializable(typeof(LlmAzureIdentitySelection))]
[JsonSerializable(typeof(LlmAzureIdentitySelection.ServicePrincipalSecret))]
[JsonSerializable(typeof(LlmAzureIdentitySelection.ServicePrincipalCertificate))]
[JsonSerializable(typeof(LlmAzureIdentitySelection.WorkloadIdentity))]
[JsonSerializable(typeof(LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
[JsonSerializable(typeof(LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
[JsonSerializable(typeof(LlmAzureManagedIdentityId))]
[JsonSerializable(typeof(LlmAzureManagedIdentityId.ClientId))]
[JsonSerializable(typeof(LlmAzureManagedIdentityId.ResourceId))]
[JsonSerializable(typeof(LlmAzureManagedIdentityId.ObjectId))]
[JsonSerializable(typeof(LlmAgentRuntimeProfile))]
[JsonSerializable(typeof(LlmAgentCapabilities))]
[JsonSerializable(typeof(LlmAgentRuntimeStateConfiguration))]
[JsonSerializable(typeof(LlmAgentIsolatedRuntimeState))]
[JsonSerializable(typeof(LlmAgentAdoptedRuntimeState))]
[JsonSerializable(typeof(LlmAcpConfiguration))]
[JsonSerializable(typeof(LlmAcpToolRelayConfiguration))]
[JsonSerializable(typeof(LlmCopilotEndpointMode))]
[JsonSerializable(typeof(LlmCopilotConfiguration))]
[JsonSerializable(typeof(LlmAcpAuthenticationConfiguration))]
[JsonSerializable(typeof(LlmAcpExternalAuthentication))]
[JsonSerializable(typeof(LlmAcpAgentAuthentication))]
[JsonSerializable(typeof(LlmAcpTerminalAuthentication))]
[JsonSerializable(typeof(LlmAcpAuthenticationFlow))]
[JsonSerializable(typeof(LlmAcpAuthenticationMethod))]
[JsonSerializable(typeof(LlmCopilotAuthenticationConfiguration))]
[JsonSerializable(typeof(LlmCopilotExplicitGitHubToken))]
[JsonSerializable(typeof(LlmCopilotRuntimeAccount))]
[JsonSerializable(typeof(LlmAgentRuntimeLoginScope))]
[JsonSerializable(typeof(LlmAgentRuntimeAuthenticationSnapshot))]
[JsonSerializable(typeof(LlmAgentRuntimeLoginOptions))]
[JsonSerializable(typeof(LlmAgentStagedLoginState))]
[JsonSerializable(typeof(LlmAgentRuntimeLoginResult))]
[JsonSerializable(typeof(LlmAgentStagedStateDisposition))]
[JsonSerializable(typeof(LlmAgentStagedStateSnapshot))]
[JsonSerializable(typeof(LlmAgentStagedStateCommitResult))]
[JsonSerializable(typeof(LlmConnection))]
[JsonSerializable(typeof(XaiMultiAgentControls))]
[JsonSerializable(typeof(LlmAgentTurnRequest))]
[JsonSerializable(typeof(LlmFileCapabilities))]
[JsonSerializable(typeof(LlmContextCacheCreate))]
[JsonSerializable(typeof(LlmContextCacheCreateCorrelation))]
[JsonSerializable(typeof(LlmContextCache))]
[JsonSerializable(typeof(LlmContextCacheUsage))]
[JsonSerializable(typeof(LlmContextCacheList))]
[JsonSerializable(typeof(LlmContextCachePage))]
[JsonSerializable(typeof(LlmContextCacheDeleteResult))]
[JsonSerializable(typeof(LlmContextCacheUnavailableReason))]
[JsonSerializable(typeof(LlmContextCacheMutation))]
[JsonSerializable(typeof(LlmAgentShellRequest))]
[JsonSerializable(typeof(LlmAgentPermissionChoiceKind))]
[JsonSerializable(typeof(LlmAgentPermissionResult))]
[JsonSerializable(typeof(LlmAgentToolPresentationContent))]
[JsonSerializable(typeof(LlmAgentPresentedContentBlock))]
[JsonSerializable(typeof(LlmAgentPresentedResourceBody))]
[JsonSerializable(typeof(LlmAgentPermissionCancelled))]
[JsonSerializable(typeof(LlmAgentCallbackScope))]
[JsonSerializable(typeof(LlmAgentPermissionChoice))]
[JsonSerializable(typeof(LlmAgentPermissionRequest))]
[JsonSerializable(typeof(LlmAgentPermissionSelected))]
[JsonSerializable(typeof(LlmAgentToolLocation))]
[JsonSerializable(typeof(LlmAgentToolPresentedContent))]
[JsonSerializable(typeof(LlmAgentToolPresentedDiff))]
[JsonSerializable(typeof(LlmAgentToolPresentedTerminal))]
[JsonSerializable(typeof(LlmAgentContentAnnotations))]
[JsonSerializable(typeof(LlmAgentPresentedText))]
[JsonSerializable(typeof(LlmAgentPresentedImage))]
[JsonSerializable(typeof(LlmAgentPresentedAudio))]
[JsonSerializable(typeof(LlmAgentPresentedResourceLink))]
[JsonSerializable(typeof(LlmAgentPresentedResourceText))]
[JsonSerializable(typeof(LlmAgentPresentedResourceBytes))]
[JsonSerializable(typeof(LlmAgentPresentedEmbeddedResource))]
[JsonSerializable(typeof(LlmAgentTextFileReadRequest))]
[JsonSerializable(typeof(LlmAgentTextFileWriteRequest))]
[JsonSerializable(typeof(LlmAgentTextFileWriteResult))]
[JsonSerializable(typeof(LlmAgentEnvironmentVariable))]
[JsonSerializable(typeof(LlmAgentTerminalCreateRequest))]
[JsonSerializable(typeof(LlmAgentTerminalExit))]
[JsonSerializable(typeof(LlmAgentTerminalOutput))]
[JsonSerializable(typeof(LlmAgentToolPresentation))]
[JsonSerializable(typeof(LlmAgentRuntimePolicy))]
[JsonSerializable(typeof(LlmAgentHostRuntimePolicy))]
[JsonSerializable(typeof(LlmAgentProviderRuntimePolicy))]
[JsonSerializable(typeof(LlmAgentRuntimePolicyKind))]
[JsonSerializable(typeof(LlmAgentClientToolDefinition))]
[JsonSerializable(typeof(LlmAgentToolDefinition))]
[JsonSerializable(typeof(LlmAgentShellTool))]
[JsonSerializable(typeof(LlmAccountUsageSnapshot))]
[JsonSerializable(typeof(LlmSetupConfiguration))]
[JsonSerializable(typeof(LlmInferenceRequest))]       // contains Model + Context ref
[JsonSerializable(typeof(LlmHostedTool))]
[JsonSerializable(typeof(LlmAgentHostedToolCallStartedEvent))]
[JsonSerializable(typeof(LlmAgentHostedToolCallProgressEvent))]
[JsonSerializable(typeof(LlmAgentHostedToolCallCompletedEvent))]
[JsonSerializable(typeof(LlmAgentCitationEvent))]
[JsonSerializable(typeof(LlmAgentCitationsSnapshotEvent))]
[JsonSerializable(typeof(LlmAgentCompactedEvent))]
[JsonSerializable(typeof(LlmAgentImageOutputEvent))]
[JsonSerializable(typeof(LlmAgentResourceSelectionChangedEvent))]
[JsonSerializable(typeof(LlmAgentToolPresentationEvent))]
[JsonSerializable(typeof(LlmAgentContentObservationEvent))]
[JsonSerializable(typeof(LlmAgentContentObservationKind))]
[JsonSerializable(typeof(LlmAgentContentObservationMode))]
[JsonSerializable(typeof(LlmChatMessage))]           // payload of LlmInferenceCompleteEvent
[JsonSerializable(typeof(LlmTokenization))]          // CorpusManager tokenization metadata
[JsonSerializable(typeof(LlmToken))]                 // per-token id/text/sequence
[JsonSerializable(typeof(LlmEmbeddingRequest))]      // EmbedAsync: outbound JSON of this shape
[JsonSerializable(typeof(LlmEmbeddingResult))]       // EmbedAsync: response envelope DTO + fixture
[JsonSerializable(typeof(LlmEmbeddingUsage))]        // EmbedAsync: nested usage object

// ---------- agent-context input to the connect API (request, deserialise) ----------
// New v3.2 envelope (format-marked + streamed tool window) and the bare v3.1 shape.
[JsonSerializable(typeof(LlmAgentContext))]            // v3.2
[JsonSerializable(typeof(Internal.AgentContextFormat3))] // v3.2 discriminator probe
[JsonSerializable(typeof(Internal.LegacyAgentContext))]  // v3.1 bare deserialisation shape
[JsonSerializable(typeof(LlmAgentContextEntry))]       // v3.1 embedded history entry (array element), v3.2 window
[JsonSerializable(typeof(LlmAgentContextStatus))]      // v3.2 reconstituted history prefix (fixture/assertion)
[JsonSerializable(typeof(ConnectContinuationScopeIdentity))] // status snapshot nested scope
internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext;
