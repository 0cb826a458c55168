/*
 * Publishes System.Text.Json metadata for caller-facing inference types, with one JsonTypeInfo
 * accessor per type. Most accessors go through Metadata, which calls CreateOptions to copy the
 * generated ConnectLlmJsonContext options, install HostedTypeInfoResolver, add the resource,
 * caller-enum and embedding-facade converters, and then lock the options. The resolver tries the
 * embedding facade case and two internal runtime resolvers first. Otherwise it falls back to the
 * generated context and patches the result with discriminators, shared Data converters, required
 * event ids and validation hooks. Credential accessors skip all of this and read from a new
 * LlmCredentialJsonContext. Nothing is cached, so every accessor read rebuilds its options.
 */
namespace Taldenix.Inference.Connect.LLM;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

/// <summary>
/// Options for caller JSON exchanged with Taldenix.Inference.Connect.Service. Includes portable inference types and
/// caller-owned result, event, configuration, and error types, but excludes provider credentials, encrypted state,
/// live facades, model registries, price lookups, and realtime sessions.
/// </summary>
public static class ConnectLlmJson
{
	/// <summary>
	/// Like most accessors below, this one calls Metadata on every read. Each read therefore builds
	/// a new options set and a new type info, and two reads of the same accessor do not return the
	/// same instance.
	/// </summary>
	public static JsonTypeInfo<LlmVertexCacheStaging> LlmVertexCacheStaging
		=> Metadata<LlmVertexCacheStaging>();
	/// <summary>
	/// When serialized directly through this accessor, the type uses its own metadata. The resolver
	/// attaches the "xai-multi-agent" discriminator only to LlmProviderControls metadata.
	/// </summary>
	public static JsonTypeInfo<XaiMultiAgentControls> XaiMultiAgentControls
		=> Metadata<XaiMultiAgentControls>();
	public static JsonTypeInfo<LlmAgentCapabilities> LlmAgentCapabilities
		=> Metadata<LlmAgentCapabilities>();

	public static JsonTypeInfo<LlmAzureConfiguration> LlmAzureConfiguration
		=> Metadata<LlmAzureConfiguration>();
	/// <summary>
	/// This enum and the next three Azure enums are registered with CallerEnumConverter in
	/// CreateOptions. Adding an enum accessor here does not register such a converter by itself.
	/// </summary>
	public static JsonTypeInfo<LlmAzureApiMode> LlmAzureApiMode
		=> Metadata<LlmAzureApiMode>();
	public static JsonTypeInfo<LlmAzureAuthenticationMode> LlmAzureAuthenticationMode
		=> Metadata<LlmAzureAuthenticationMode>();
	public static JsonTypeInfo<LlmAzureCloud> LlmAzureCloud
		=> Metadata<LlmAzureCloud>();
	public static JsonTypeInfo<LlmAzureTokenAudience> LlmAzureTokenAudience
		=> Metadata<LlmAzureTokenAudience>();
	public static JsonTypeInfo<LlmAzureEntraConfiguration> LlmAzureEntraConfiguration
		=> Metadata<LlmAzureEntraConfiguration>();
	public static JsonTypeInfo<LlmAzureIdentitySelection> LlmAzureIdentitySelection
		=> Metadata<LlmAzureIdentitySelection>();
	/// <summary>
	/// Each identity-selection case has its own accessor next to its base type, as do the managed
	/// identity id cases further down, for callers that handle one case directly.
	/// </summary>
	public static JsonTypeInfo<LlmAzureIdentitySelection.ServicePrincipalSecret> ServicePrincipalSecret
		=> Metadata<LlmAzureIdentitySelection.ServicePrincipalSecret>();
	public static JsonTypeInfo<LlmAzureIdentitySelection.ServicePrincipalCertificate> ServicePrincipalCertificate
		=> Metadata<LlmAzureIdentitySelection.ServicePrincipalCertificate>();
	public static JsonTypeInfo<LlmAzureIdentitySelection.WorkloadIdentity> WorkloadIdentity
		=> Metadata<LlmAzureIdentitySelection.WorkloadIdentity>();
	public static JsonTypeInfo<LlmAzureIdentitySelection.SystemAssignedManagedIdentity> SystemAssignedManagedIdentity
		=> Metadata<LlmAzureIdentitySelection.SystemAssignedManagedIdentity>();
	public static JsonTypeInfo<LlmAzureIdentitySelection.UserAssignedManagedIdentity> UserAssignedManagedIdentity
		=> Metadata<LlmAzureIdentitySelection.UserAssignedManagedIdentity>();
	public static JsonTypeInfo<LlmAzureManagedIdentityId> LlmAzureManagedIdentityId
		=> Metadata<LlmAzureManagedIdentityId>();
	public static JsonTypeInfo<LlmAzureManagedIdentityId.ClientId> ClientId
		=> Metadata<LlmAzureManagedIdentityId.ClientId>();
	public static JsonTypeInfo<LlmAzureManagedIdentityId.ResourceId> ResourceId
		=> Metadata<LlmAzureManagedIdentityId.ResourceId>();
	public static JsonTypeInfo<LlmAzureManagedIdentityId.ObjectId> ObjectId
		=> Metadata<LlmAzureManagedIdentityId.ObjectId>();

	/// <summary>Write-only Service credential vocabulary; responses contain redaction markers, never credentials.</summary>
	public static JsonTypeInfo<LlmAzureSecret> LlmAzureSecret
		=> new LlmCredentialJsonContext().LlmAzureSecret;

	/// <summary>
	/// Credential accessors read a new LlmCredentialJsonContext instead of calling Metadata. None
	/// of the resource converters, caller enum converters or resolver patches set up in
	/// CreateOptions apply to them.
	/// </summary>
	public static JsonTypeInfo<LlmAzureSecret.ClientSecret> ClientSecret
		=> new LlmCredentialJsonContext().ClientSecret;

	public static JsonTypeInfo<LlmAzureSecret.CertificatePkcs12> CertificatePkcs12
		=> new LlmCredentialJsonContext().CertificatePkcs12;

	public static JsonTypeInfo<LlmAgentRuntimeProfile> LlmAgentRuntimeProfile
		=> Metadata<LlmAgentRuntimeProfile>();
	public static JsonTypeInfo<LlmAgentRuntimeStateConfiguration> LlmAgentRuntimeStateConfiguration
		=> Metadata<LlmAgentRuntimeStateConfiguration>();
	public static JsonTypeInfo<LlmAgentIsolatedRuntimeState> LlmAgentIsolatedRuntimeState
		=> Metadata<LlmAgentIsolatedRuntimeState>();
	public static JsonTypeInfo<LlmAgentAdoptedRuntimeState> LlmAgentAdoptedRuntimeState
		=> Metadata<LlmAgentAdoptedRuntimeState>();
	public static JsonTypeInfo<LlmAcpConfiguration> LlmAcpConfiguration
		=> Metadata<LlmAcpConfiguration>();
	public static JsonTypeInfo<LlmAcpToolRelayConfiguration> LlmAcpToolRelayConfiguration
		=> Metadata<LlmAcpToolRelayConfiguration>();
	/// <summary>
	/// CallerEnumConverter is registered for this enum in CreateOptions.
	/// </summary>
	public static JsonTypeInfo<LlmCopilotEndpointMode> LlmCopilotEndpointMode
		=> Metadata<LlmCopilotEndpointMode>();
	public static JsonTypeInfo<LlmCopilotConfiguration> LlmCopilotConfiguration
		=> Metadata<LlmCopilotConfiguration>();
	public static JsonTypeInfo<LlmAcpAuthenticationConfiguration> LlmAcpAuthenticationConfiguration
		=> Metadata<LlmAcpAuthenticationConfiguration>();
	public static JsonTypeInfo<LlmAcpExternalAuthentication> LlmAcpExternalAuthentication
		=> Metadata<LlmAcpExternalAuthentication>();
	public static JsonTypeInfo<LlmAcpAgentAuthentication> LlmAcpAgentAuthentication
		=> Metadata<LlmAcpAgentAuthentication>();
	public static JsonTypeInfo<LlmAcpTerminalAuthentication> LlmAcpTerminalAuthentication
		=> Metadata<LlmAcpTerminalAuthentication>();
	/// <summary>
	/// This flow enum, like the staged state disposition enum below, gets CallerEnumConverter from
	/// CreateOptions.
	/// </summary>
	public static JsonTypeInfo<LlmAcpAuthenticationFlow> LlmAcpAuthenticationFlow
		=> Metadata<LlmAcpAuthenticationFlow>();
	public static JsonTypeInfo<LlmAcpAuthenticationMethod> LlmAcpAuthenticationMethod
		=> Metadata<LlmAcpAuthenticationMethod>();
	public static JsonTypeInfo<LlmCopilotAuthenticationConfiguration> LlmCopilotAuthenticationConfiguration
		=> Metadata<LlmCopilotAuthenticationConfiguration>();
	/// <summary>
	/// Service-write request vocabulary. Service settings and responses carry only requirement/availability/missing/
	/// rejection state and never the GitHub value.
	/// </summary>
	public static JsonTypeInfo<LlmCopilotExplicitGitHubToken> LlmCopilotExplicitGitHubToken
		=> Metadata<LlmCopilotExplicitGitHubToken>();
	public static JsonTypeInfo<LlmCopilotRuntimeAccount> LlmCopilotRuntimeAccount
		=> Metadata<LlmCopilotRuntimeAccount>();
	public static JsonTypeInfo<LlmAgentRuntimeLoginScope> LlmAgentRuntimeLoginScope
		=> Metadata<LlmAgentRuntimeLoginScope>();
	public static JsonTypeInfo<LlmAgentRuntimeAuthenticationSnapshot> LlmAgentRuntimeAuthenticationSnapshot
		=> Metadata<LlmAgentRuntimeAuthenticationSnapshot>();
	/// <summary>Caller request vocabulary for hosted login. Partial URL progress is only on the event DTO.</summary>
	public static JsonTypeInfo<LlmAgentRuntimeLoginOptions> LlmAgentRuntimeLoginOptions
		=> Metadata<LlmAgentRuntimeLoginOptions>();
	public static JsonTypeInfo<LlmAgentStagedLoginState> LlmAgentStagedLoginState
		=> Metadata<LlmAgentStagedLoginState>();
	public static JsonTypeInfo<LlmAgentRuntimeLoginResult> LlmAgentRuntimeLoginResult
		=> Metadata<LlmAgentRuntimeLoginResult>();
	/// <summary>Caller response vocabulary only; contains redacted state, never runtime bytes or caller policy/path.</summary>
	public static JsonTypeInfo<LlmAgentStagedStateDisposition> LlmAgentStagedStateDisposition
		=> Metadata<LlmAgentStagedStateDisposition>();
	public static JsonTypeInfo<LlmAgentStagedStateSnapshot> LlmAgentStagedStateSnapshot
		=> Metadata<LlmAgentStagedStateSnapshot>();
	public static JsonTypeInfo<LlmAgentStagedStateCommitResult> LlmAgentStagedStateCommitResult
		=> Metadata<LlmAgentStagedStateCommitResult>();

	/// <summary>
	/// Write-only Service credential vocabulary. Fields remain nullable for AOT required validation; null or empty
	/// rejects, missing GitHub remains valid only when canonical executable availability resolves condition.
	/// </summary>
	public static JsonTypeInfo<LlmCopilotCredentials> LlmCopilotCredentials
		=> new LlmCredentialJsonContext().LlmCopilotCredentials;
	/// <summary>Register one hosted token and replace; GitHub additionally requires exact authentication availability.</summary>
	public static JsonTypeInfo<LlmCopilotRuntimeConnectionCredential> LlmCopilotRuntimeConnectionCredential
		=> new LlmCredentialJsonContext().LlmCopilotRuntimeConnectionCredential;

	public static JsonTypeInfo<LlmFileCapabilities> LlmFileCapabilities
		=> Metadata<LlmFileCapabilities>();
	public static JsonTypeInfo<LlmContextCacheCreate> LlmContextCacheCreate
		=> Metadata<LlmContextCacheCreate>();
	public static JsonTypeInfo<LlmContextCacheCreateCorrelation> LlmContextCacheCreateCorrelation
		=> Metadata<LlmContextCacheCreateCorrelation>();
	public static JsonTypeInfo<LlmContextCache> LlmContextCache
		=> Metadata<LlmContextCache>();
	public static JsonTypeInfo<LlmContextCacheUsage> LlmContextCacheUsage
		=> Metadata<LlmContextCacheUsage>();
	public static JsonTypeInfo<LlmContextCacheList> LlmContextCacheList
		=> Metadata<LlmContextCacheList>();
	public static JsonTypeInfo<LlmContextCachePage> LlmContextCachePage
		=> Metadata<LlmContextCachePage>();
	public static JsonTypeInfo<LlmContextCacheDeleteResult> LlmContextCacheDeleteResult
		=> Metadata<LlmContextCacheDeleteResult>();
	/// <summary>
	/// Both context cache enums here get CallerEnumConverter from CreateOptions.
	/// </summary>
	public static JsonTypeInfo<LlmContextCacheUnavailableReason> LlmContextCacheUnavailableReason
		=> Metadata<LlmContextCacheUnavailableReason>();
	public static JsonTypeInfo<LlmContextCacheMutation> LlmContextCacheMutation
		=> Metadata<LlmContextCacheMutation>();
	public static JsonTypeInfo<LlmAgentShellRequest> LlmAgentShellRequest
		=> Metadata<LlmAgentShellRequest>();
	/// <summary>
	/// This enum is registered with CallerEnumConverter in CreateOptions, as is the runtime policy
	/// kind enum.
	/// </summary>
	public static JsonTypeInfo<LlmAgentPermissionChoiceKind> LlmAgentPermissionChoiceKind
		=> Metadata<LlmAgentPermissionChoiceKind>();
	public static JsonTypeInfo<LlmAgentPermissionResult> LlmAgentPermissionResult
		=> Metadata<LlmAgentPermissionResult>();
	public static JsonTypeInfo<LlmAgentToolPresentationContent> LlmAgentToolPresentationContent
		=> Metadata<LlmAgentToolPresentationContent>();
	public static JsonTypeInfo<LlmAgentPresentedContentBlock> LlmAgentPresentedContentBlock
		=> Metadata<LlmAgentPresentedContentBlock>();
	public static JsonTypeInfo<LlmAgentPresentedResourceBody> LlmAgentPresentedResourceBody
		=> Metadata<LlmAgentPresentedResourceBody>();
	public static JsonTypeInfo<LlmAgentPermissionCancelled> LlmAgentPermissionCancelled
		=> Metadata<LlmAgentPermissionCancelled>();
	public static JsonTypeInfo<LlmAgentCallbackScope> LlmAgentCallbackScope
		=> Metadata<LlmAgentCallbackScope>();
	public static JsonTypeInfo<LlmAgentPermissionChoice> LlmAgentPermissionChoice
		=> Metadata<LlmAgentPermissionChoice>();
	public static JsonTypeInfo<LlmAgentPermissionRequest> LlmAgentPermissionRequest
		=> Metadata<LlmAgentPermissionRequest>();
	public static JsonTypeInfo<LlmAgentPermissionSelected> LlmAgentPermissionSelected
		=> Metadata<LlmAgentPermissionSelected>();
	public static JsonTypeInfo<LlmAgentToolLocation> LlmAgentToolLocation
		=> Metadata<LlmAgentToolLocation>();
	public static JsonTypeInfo<LlmAgentToolPresentedContent> LlmAgentToolPresentedContent
		=> Metadata<LlmAgentToolPresentedContent>();
	public static JsonTypeInfo<LlmAgentToolPresentedDiff> LlmAgentToolPresentedDiff
		=> Metadata<LlmAgentToolPresentedDiff>();
	public static JsonTypeInfo<LlmAgentToolPresentedTerminal> LlmAgentToolPresentedTerminal
		=> Metadata<LlmAgentToolPresentedTerminal>();
	public static JsonTypeInfo<LlmAgentContentAnnotations> LlmAgentContentAnnotations
		=> Metadata<LlmAgentContentAnnotations>();
	public static JsonTypeInfo<LlmAgentPresentedText> LlmAgentPresentedText
		=> Metadata<LlmAgentPresentedText>();
	/// <summary>
	/// For this image payload, and for the audio and resource-byte payloads below, the resolver
	/// replaces the Data property converter with the one used by hosted image output.
	/// </summary>
	public static JsonTypeInfo<LlmAgentPresentedImage> LlmAgentPresentedImage
		=> Metadata<LlmAgentPresentedImage>();
	public static JsonTypeInfo<LlmAgentPresentedAudio> LlmAgentPresentedAudio
		=> Metadata<LlmAgentPresentedAudio>();
	public static JsonTypeInfo<LlmAgentPresentedResourceLink> LlmAgentPresentedResourceLink
		=> Metadata<LlmAgentPresentedResourceLink>();
	public static JsonTypeInfo<LlmAgentPresentedResourceText> LlmAgentPresentedResourceText
		=> Metadata<LlmAgentPresentedResourceText>();
	public static JsonTypeInfo<LlmAgentPresentedResourceBytes> LlmAgentPresentedResourceBytes
		=> Metadata<LlmAgentPresentedResourceBytes>();
	public static JsonTypeInfo<LlmAgentPresentedEmbeddedResource> LlmAgentPresentedEmbeddedResource
		=> Metadata<LlmAgentPresentedEmbeddedResource>();
	public static JsonTypeInfo<LlmAgentTextFileReadRequest> LlmAgentTextFileReadRequest
		=> Metadata<LlmAgentTextFileReadRequest>();
	public static JsonTypeInfo<LlmAgentTextFileWriteRequest> LlmAgentTextFileWriteRequest
		=> Metadata<LlmAgentTextFileWriteRequest>();
	public static JsonTypeInfo<LlmAgentTextFileWriteResult> LlmAgentTextFileWriteResult
		=> Metadata<LlmAgentTextFileWriteResult>();
	public static JsonTypeInfo<LlmAgentEnvironmentVariable> LlmAgentEnvironmentVariable
		=> Metadata<LlmAgentEnvironmentVariable>();
	public static JsonTypeInfo<LlmAgentTerminalCreateRequest> LlmAgentTerminalCreateRequest
		=> Metadata<LlmAgentTerminalCreateRequest>();
	public static JsonTypeInfo<LlmAgentTerminalExit> LlmAgentTerminalExit
		=> Metadata<LlmAgentTerminalExit>();
	public static JsonTypeInfo<LlmAgentTerminalOutput> LlmAgentTerminalOutput
		=> Metadata<LlmAgentTerminalOutput>();
	public static JsonTypeInfo<LlmAgentToolPresentation> LlmAgentToolPresentation
		=> Metadata<LlmAgentToolPresentation>();
	/// <summary>
	/// The base type is polymorphic: the resolver maps the "type" values "host-controlled" and
	/// "provider-configured" to the two policy types whose accessors follow.
	/// </summary>
	public static JsonTypeInfo<LlmAgentRuntimePolicy> LlmAgentRuntimePolicy
		=> Metadata<LlmAgentRuntimePolicy>();
	public static JsonTypeInfo<LlmAgentHostRuntimePolicy> LlmAgentHostRuntimePolicy
		=> Metadata<LlmAgentHostRuntimePolicy>();
	public static JsonTypeInfo<LlmAgentProviderRuntimePolicy> LlmAgentProviderRuntimePolicy
		=> Metadata<LlmAgentProviderRuntimePolicy>();
	public static JsonTypeInfo<LlmAgentRuntimePolicyKind> LlmAgentRuntimePolicyKind
		=> Metadata<LlmAgentRuntimePolicyKind>();
	public static JsonTypeInfo<LlmAgentClientToolDefinition> LlmAgentClientToolDefinition
		=> Metadata<LlmAgentClientToolDefinition>();
	public static JsonTypeInfo<LlmAgentToolDefinition> LlmAgentToolDefinition
		=> Metadata<LlmAgentToolDefinition>();
	public static JsonTypeInfo<LlmAgentShellTool> LlmAgentShellTool
		=> Metadata<LlmAgentShellTool>();

	/// <summary>
	/// Builds a new options set on every call and asks it for T, so the whole
	/// HostedTypeInfoResolver chain runs again each time. If every resolver stage returns null for
	/// T, GetTypeInfo throws instead of returning null.
	/// </summary>
	private static JsonTypeInfo<T> Metadata<T>()
		=> CreateOptions().GetTypeInfo<T>();

	private static JsonSerializerOptions CreateOptions()
	{
		// Copying the generated context options keeps their serializer settings and converters.
		// Replacing TypeInfoResolver means metadata comes from HostedTypeInfoResolver rather than
		// from the context directly.
		var options = new JsonSerializerOptions(ConnectLlmJsonContext.Default.Options)
		{
			TypeInfoResolver = new HostedTypeInfoResolver()
		};
		// Reuses the single converter that InferenceJson's resource-reference options hold for
		// each listed interface or enum, so both serializers read and write these types the same
		// way. Single throws on the first accessor read if that options set has no converter, or
		// more than one, that can convert a listed type.
		foreach (var type in new[]
					{
						typeof(Taldenix.Inference.Common.Resources.IInferenceResourceAccess),
						typeof(Taldenix.Inference.Common.Resources.IInferenceResourceReadHandle),
						typeof(Taldenix.Inference.Common.Resources.IInferenceResourceWriteHandle),
						typeof(IProviderAuthorization),
						typeof(LlmHostedToolKind),
						typeof(LlmHostedToolPhase),
						typeof(LlmImageGenerationAction)
					})
			options.Converters.Add(InferenceJson.InferenceResourceReference.Options.Converters
				.Single(converter => converter.CanConvert(type)));
		// Caller enum handling is registered one enum at a time. An enum exposed through an
		// accessor but missing from this list gets whatever the generated context gives it.
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAgentPermissionChoiceKind>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAgentContentObservationKind>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAgentContentObservationMode>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAgentRuntimePolicyKind>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmContextCacheUnavailableReason>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmContextCacheMutation>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAzureApiMode>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAzureAuthenticationMode>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAzureCloud>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAzureTokenAudience>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmCopilotEndpointMode>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAcpAuthenticationFlow>());
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.CallerEnumConverter<LlmAgentStagedStateDisposition>());
		// The embedding provider facade also gets this converter, with the same message, in
		// addition to the resolver branch for the same type.
		options.Converters.Add(new Taldenix.Inference.Connect.LLM.Internal.FileRuntimeJsonConverter<LlmEmbeddingProviderService>(
			"Live embedding facades are not portable data."));
		// Locks the options so the converter list cannot change once metadata is handed out from
		// them.
		options.MakeReadOnly();
		return options;
	}

	/// <summary>
	/// Whole inference requests use the same hosted options as every Metadata accessor. Members
	/// typed as the listed resource or authorization interfaces therefore use the converters copied
	/// from InferenceJson.
	/// </summary>
	public static JsonTypeInfo<LlmInferenceRequest> PortableRequest => Metadata<LlmInferenceRequest>();
	/// <summary>
	/// This event accessor and the next six get required ThreadId and TurnId properties, plus
	/// HostedEventFacts.Identity hooks, from the resolver.
	/// </summary>
	public static JsonTypeInfo<LlmAgentHostedToolCallStartedEvent> LlmAgentHostedToolCallStartedEvent
		=> Metadata<LlmAgentHostedToolCallStartedEvent>();
	public static JsonTypeInfo<LlmAgentHostedToolCallProgressEvent> LlmAgentHostedToolCallProgressEvent
		=> Metadata<LlmAgentHostedToolCallProgressEvent>();
	public static JsonTypeInfo<LlmAgentHostedToolCallCompletedEvent> LlmAgentHostedToolCallCompletedEvent
		=> Metadata<LlmAgentHostedToolCallCompletedEvent>();
	public static JsonTypeInfo<LlmAgentCitationEvent> LlmAgentCitationEvent
		=> Metadata<LlmAgentCitationEvent>();
	public static JsonTypeInfo<LlmAgentCitationsSnapshotEvent> LlmAgentCitationsSnapshotEvent
		=> Metadata<LlmAgentCitationsSnapshotEvent>();
	public static JsonTypeInfo<LlmAgentCompactedEvent> LlmAgentCompactedEvent
		=> Metadata<LlmAgentCompactedEvent>();
	public static JsonTypeInfo<LlmAgentImageOutputEvent> LlmAgentImageOutputEvent
		=> Metadata<LlmAgentImageOutputEvent>();
	public static JsonTypeInfo<LlmAgentResourceSelectionChangedEvent> LlmAgentResourceSelectionChangedEvent
		=> Metadata<LlmAgentResourceSelectionChangedEvent>();
	/// <summary>
	/// This event and the content observation event are passed to AgentObservationData.Validate on
	/// write and after read.
	/// </summary>
	public static JsonTypeInfo<LlmAgentToolPresentationEvent> LlmAgentToolPresentationEvent
		=> Metadata<LlmAgentToolPresentationEvent>();
	public static JsonTypeInfo<LlmAgentContentObservationEvent> LlmAgentContentObservationEvent
		=> Metadata<LlmAgentContentObservationEvent>();
	/// <summary>
	/// Both observation enums are registered with CallerEnumConverter in CreateOptions.
	/// </summary>
	public static JsonTypeInfo<LlmAgentContentObservationKind> LlmAgentContentObservationKind
		=> Metadata<LlmAgentContentObservationKind>();
	public static JsonTypeInfo<LlmAgentContentObservationMode> LlmAgentContentObservationMode
		=> Metadata<LlmAgentContentObservationMode>();

	// Service body for immediate hosted registration; not a caller option to persist.
	/// <summary>Write-only Service credential vocabulary. Does not belong in settings options.</summary>
	public static JsonTypeInfo<LlmCredential> Credential => new LlmCredentialJsonContext().LlmCredential;
	public static JsonTypeInfo<LlmAccountUsageSnapshot> AccountUsageSnapshot
		=> Metadata<LlmAccountUsageSnapshot>();
	public static JsonTypeInfo<LlmConnection> Connection => Metadata<LlmConnection>();
	public static JsonTypeInfo<LlmSetupConfiguration> SetupConfiguration
		=> Metadata<LlmSetupConfiguration>();
	public static JsonTypeInfo<LlmChatMessage> ChatMessage => Metadata<LlmChatMessage>();
	public static JsonTypeInfo<LlmTokenization> Tokenization => Metadata<LlmTokenization>();
	public static JsonTypeInfo<LlmToken> Token => Metadata<LlmToken>();
	public static JsonTypeInfo<LlmEmbeddingRequest> LlmEmbeddingRequest
		=> Metadata<LlmEmbeddingRequest>();
	public static JsonTypeInfo<LlmEmbeddingResult> LlmEmbeddingResult => Metadata<LlmEmbeddingResult>();
	public static JsonTypeInfo<LlmEmbeddingUsage> LlmEmbeddingUsage => Metadata<LlmEmbeddingUsage>();
	public static JsonTypeInfo<LlmAgentContext> AgentContext => Metadata<LlmAgentContext>();
	public static JsonTypeInfo<LlmAgentContextEntry> AgentContextEntry
		=> Metadata<LlmAgentContextEntry>();
	public static JsonTypeInfo<LlmAgentContextStatus> AgentContextStatus
		=> Metadata<LlmAgentContextStatus>();

	/// <summary>
	/// Resolver installed by CreateOptions. It returns the first non-null metadata from the facade
	/// case, the two internal runtime resolvers, or the generated context. Only metadata from the
	/// generated context receives the patches below.
	/// </summary>
	private sealed class HostedTypeInfoResolver : IJsonTypeInfoResolver
	{
		public JsonTypeInfo? GetTypeInfo(Type type, JsonSerializerOptions options)
		{
			// Live embedding facades never use generated metadata. They get a value-style info
			// whose converter is FileRuntimeJsonConverter carrying this message.
			if (type == typeof(LlmEmbeddingProviderService)) return JsonMetadataServices.CreateValueInfo<LlmEmbeddingProviderService>(
				options,
				new Taldenix.Inference.Connect.LLM.Internal.FileRuntimeJsonConverter<LlmEmbeddingProviderService>(
					"Live embedding facades are not portable data."));
			// The runtime resolvers take precedence over the generated context. A type they claim
			// returns here and skips the polymorphism, Data converter, required-id and validation
			// patches further down, so any such rules for those types come from the runtime
			// resolvers alone.
			var generated = Taldenix.Inference.Connect.LLM.Internal.LlmAgentCallerJson.RuntimeMetadata(type, options);
			if (generated is not null) return generated;
			generated = Taldenix.Inference.Connect.LLM.Internal.LlmRuntimeAuthenticationJson.RuntimeMetadata(type, options);
			if (generated is not null) return generated;
			// Falls back to the generated context, asked with these options so the info is bound
			// to them. A null here passes every check below unchanged and is returned as null.
			var info = ((IJsonTypeInfoResolver)ConnectLlmJsonContext.Default).GetTypeInfo(type, options);
			// Provider controls are polymorphic on a "type" property, and XaiMultiAgentControls
			// reads and writes as "xai-multi-agent". Serializing any other runtime subtype fails
			// instead of falling back to base-type output. This assignment replaces whatever
			// polymorphism options the generated info carried.
			if (type == typeof(LlmProviderControls) && info is not null)
			{
				info.PolymorphismOptions = new JsonPolymorphismOptions
				{
					TypeDiscriminatorPropertyName = "type",
					UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
					DerivedTypes = { new JsonDerivedType(typeof(XaiMultiAgentControls), "xai-multi-agent") }
				};
			}
			// Runtime policies choose their subtype from "type": "host-controlled" maps to
			// LlmAgentHostRuntimePolicy and "provider-configured" to
			// LlmAgentProviderRuntimePolicy. Handling of unknown subtypes is left at its default
			// here.
			if (type == typeof(LlmAgentRuntimePolicy) && info is not null)
			{
				info.PolymorphismOptions = new JsonPolymorphismOptions
				{
					TypeDiscriminatorPropertyName = "type",
					DerivedTypes =
					{
						new JsonDerivedType(typeof(LlmAgentHostRuntimePolicy), "host-controlled"),
						new JsonDerivedType(typeof(LlmAgentProviderRuntimePolicy), "provider-configured")
					}
				};
			}
			// These four payload types carry their bytes in a property whose metadata name is
			// Data. They reuse the Data converter from InferenceJson's hosted image metadata, so
			// image, audio and resource bytes share one wire format. Single throws if a listed
			// type has no property by that name, or more than one.
			if (info is not null && (type == typeof(LlmHostedImageOutput)
				|| type == typeof(LlmAgentPresentedImage) || type == typeof(LlmAgentPresentedAudio)
				|| type == typeof(LlmAgentPresentedResourceBytes)))
			{
				var data = info.Properties.Single(property => property.Name == "Data");
				data.CustomConverter = InferenceJson.LlmHostedImageOutput.Properties.Single(property => property.Name == "Data")
					.CustomConverter;
			}
			// Hosted tool, citation, compaction and image events must carry both ThreadId and
			// TurnId. Marking them required makes reading JSON that omits either property fail.
			// The hooks below pass both ids to HostedEventFacts.Identity on every write and after
			// every read.
			if (info is not null && (type == typeof(LlmAgentHostedToolCallStartedEvent)
				|| type == typeof(LlmAgentHostedToolCallProgressEvent)
				|| type == typeof(LlmAgentHostedToolCallCompletedEvent)
				|| type == typeof(LlmAgentCitationEvent)
				|| type == typeof(LlmAgentCitationsSnapshotEvent)
				|| type == typeof(LlmAgentCompactedEvent)
				|| type == typeof(LlmAgentImageOutputEvent)))
			{
				info.Properties.Single(property => property.Name == "ThreadId").IsRequired = true;
				info.Properties.Single(property => property.Name == "TurnId").IsRequired = true;
				// The cast only succeeds if each listed event type derives from LlmAgentEvent.
				info.OnSerializing = value =>
				{
					var identified = (LlmAgentEvent)value;
					HostedEventFacts.Identity(identified.ThreadId);
					HostedEventFacts.Identity(identified.TurnId);
				};
				// This runs after all properties are populated, so the ids passed to Identity are
				// the values read from the JSON.
				info.OnDeserialized = value =>
				{
					var identified = (LlmAgentEvent)value;
					HostedEventFacts.Identity(identified.ThreadId);
					HostedEventFacts.Identity(identified.TurnId);
				};
			}
			// Tool presentation and content observation events are passed whole to
			// AgentObservationData.Validate before writing and after reading. They get no
			// required-id marking from the block above.
			if (info is not null && (type == typeof(LlmAgentToolPresentationEvent) || type == typeof(LlmAgentContentObservationEvent)))
			{
				info.OnSerializing = value => AgentObservationData.Validate(value);
				info.OnDeserialized = value => AgentObservationData.Validate(value);
			}
			// May be null when no stage knows the type. Callers going through GetTypeInfo then get
			// an exception rather than a null.
			return info;
		}
	}
}
