#nullable enable annotations

namespace Taldenix.Inference.Connect.LLM
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata, Converters = new global::System.Type[] {
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginTerminalRequest>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>),
})]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.Nodes.JsonObject))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmVertexCacheStaging))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureCloud))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalSecret))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalCertificate))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentIsolatedRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentAdoptedRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpToolRelayConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotEndpointMode))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAgentAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotExplicitGitHubToken))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotRuntimeAccount))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginScope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeAuthenticationSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginOptions))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedLoginState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateCommitResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmConnection))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.XaiMultiAgentControls))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTurnRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmFileCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheCreate))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheCreateCorrelation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCache))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheUsage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheList))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCachePage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheDeleteResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheUnavailableReason))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheMutation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentShellRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationContent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedContentBlock))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionCancelled))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolLocation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedContent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedDiff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedTerminal))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentAnnotations))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedText))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedImage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedAudio))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceLink))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceText))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBytes))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedEmbeddedResource))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentProviderRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentClientToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentShellTool))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAccountUsageSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmSetupConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedTool))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallStartedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCitationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCitationsSnapshotEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCompactedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentImageOutputEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSelectionChangedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationKind))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationMode))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmTokenization))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmToken))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContext))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextEntry))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextStatus))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.ConnectContinuationScopeIdentity))]
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, long>>? _IReadOnlyDictionaryStringInt64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>? _IReadOnlyDictionaryStringString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<float[]>>? _IReadOnlyListSingleArray;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>>? _IReadOnlyListEmbeddingInput;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>>? _IReadOnlyListLlmCitation;

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>> Create_IReadOnlyDictionaryStringJsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>(),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>, string, global::System.Text.Json.JsonElement>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, long>> IReadOnlyDictionaryStringInt64
        {
            get => _IReadOnlyDictionaryStringInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, long>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, long>));
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, long>> Create_IReadOnlyDictionaryStringInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, long>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, long>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, long>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, long>(),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, long>, string, long>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> IReadOnlyDictionaryStringString
        {
            get => _IReadOnlyDictionaryStringString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>));
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> Create_IReadOnlyDictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>, string, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<float[]>> IReadOnlyListSingleArray
        {
            get => _IReadOnlyListSingleArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<float[]>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<float[]>));
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<float[]>> Create_IReadOnlyListSingleArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<float[]>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<float[]>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<float[]>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<float[]>, float[]>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>> IReadOnlyListEmbeddingInput
        {
            get => _IReadOnlyListEmbeddingInput ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>));
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>> Create_IReadOnlyListEmbeddingInput(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>, global::Taldenix.Inference.Common.Embedding.EmbeddingInput>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>> IReadOnlyListLlmCitation
        {
            get => _IReadOnlyListLlmCitation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>));
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>> Create_IReadOnlyListLlmCitation(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>, global::Taldenix.Inference.Common.LLM.LlmCitation>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
