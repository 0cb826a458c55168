/*
 * Declares a Vertex cache staging record that holds a Cloud Storage bucket and an object-name
 * prefix, and a System.Text.Json source-generated serializer context for the LLM connect layer.
 * The context registers that record, plus raw JsonObject and a long list of connection, Azure
 * identity, agent runtime, login, permission, presentation, event, cache, embedding and
 * agent-context types. The context is partial because the source generator supplies its body: a
 * static Default instance and one JsonTypeInfo property for each registered type. Callers pass
 * that context or its type info to JsonSerializer to get trimming-friendly serialization without
 * reflection.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

#nullable enable

#pragma warning disable CA1064
#pragma warning disable CA1801
#pragma warning disable CA1816
#pragma warning disable CA1812
#pragma warning disable CA1852
#pragma warning disable CA2007
#pragma warning disable CA2252
#pragma warning disable CS1591 // Suppress warnings related to missing XML documentation comments
namespace Taldenix.Inference.Connect.LLM
{
	/// <summary>
	/// Typed GCS staging configuration.
	/// </summary>
	/// <param name="Bucket">GCS bucket where source objects are staged.</param>
	/// <param name="ObjectPrefix">Prefix applied to generated GCS object names.</param>
	public sealed record LlmVertexCacheStaging(string Bucket, string ObjectPrefix);

	// Metadata mode makes the generator emit only JsonTypeInfo metadata and no fast-path writer
	// code, so custom converters can still take part. Every converter listed here is consulted for
	// each type this context resolves. A converter whose CanConvert accepts a type is used in
	// place of the generated metadata for that type. Types reachable through registered types'
	// properties also get metadata. A type that is neither listed nor reachable has no metadata
	// here, so serializing it through this context throws; a new top-level type therefore needs
	// its own JsonSerializable attribute below.
	[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = new[] { typeof(Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLoginServices>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAuthPrompt>) })]
	[JsonSerializable(typeof(JsonObject))]
	[JsonSerializable(typeof(LlmVertexCacheStaging))]
	[JsonSerializable(typeof(LlmAzureConfiguration))]
	[JsonSerializable(typeof(LlmAzureApiMode))]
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
	[JsonSerializable(typeof(Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
	[JsonSerializable(typeof(Taldenix.Inference.Common.LLM.LlmHostedTool))]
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
	[JsonSerializable(typeof(LlmChatMessage))]
	[JsonSerializable(typeof(LlmTokenization))]
	[JsonSerializable(typeof(LlmToken))]
	[JsonSerializable(typeof(LlmEmbeddingRequest))]
	[JsonSerializable(typeof(LlmEmbeddingResult))]
	[JsonSerializable(typeof(LlmEmbeddingUsage))]
	[JsonSerializable(typeof(LlmAgentContext))]
	[JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
	[JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
	[JsonSerializable(typeof(LlmAgentContextEntry))]
	[JsonSerializable(typeof(LlmAgentContextStatus))]
	[JsonSerializable(typeof(ConnectContinuationScopeIdentity))]
	internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext
	{
	}
}
