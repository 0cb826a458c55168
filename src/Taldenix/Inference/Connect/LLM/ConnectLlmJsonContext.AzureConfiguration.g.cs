namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>
    /// Source-generated System.Text.Json metadata for the Connect.LLM JSON models.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata, Converters = new global::System.Type[] { typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::LlmAgentRuntimeLaunchInputs>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::LlmAgentRuntimeLoginServices>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::ILlmAgentRuntimeLoginTerminalFactory>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::ILlmAgentRuntimeAuthentication>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::LlmAgentRuntimeLoginTerminalRequest>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::ILlmAuthPrompt>) })]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonObject))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmVertexCacheStaging))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureApiMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureAuthenticationMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureCloud))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureTokenAudience))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureEntraConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureIdentitySelection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureIdentitySelection.ServicePrincipalSecret))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureIdentitySelection.ServicePrincipalCertificate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureIdentitySelection.WorkloadIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureManagedIdentityId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureManagedIdentityId.ClientId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureManagedIdentityId.ResourceId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAzureManagedIdentityId.ObjectId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentRuntimeProfile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentRuntimeStateConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentIsolatedRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentAdoptedRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAcpConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAcpToolRelayConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmCopilotEndpointMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmCopilotConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAcpAuthenticationConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAcpExternalAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAcpAgentAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAcpTerminalAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAcpAuthenticationFlow))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAcpAuthenticationMethod))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmCopilotAuthenticationConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmCopilotExplicitGitHubToken))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmCopilotRuntimeAccount))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentRuntimeLoginScope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentRuntimeAuthenticationSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentRuntimeLoginOptions))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentStagedLoginState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentRuntimeLoginResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentStagedStateDisposition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentStagedStateSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentStagedStateCommitResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmConnection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::XaiMultiAgentControls))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentTurnRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmFileCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCacheCreate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCacheCreateCorrelation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCache))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCacheUsage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCacheList))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCachePage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCacheDeleteResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCacheUnavailableReason))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmContextCacheMutation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentShellRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPermissionChoiceKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPermissionResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentToolPresentationContent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedContentBlock))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedResourceBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPermissionCancelled))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentCallbackScope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPermissionChoice))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPermissionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPermissionSelected))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentToolLocation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentToolPresentedContent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentToolPresentedDiff))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentToolPresentedTerminal))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentContentAnnotations))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedText))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedImage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedAudio))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedResourceLink))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedResourceText))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedResourceBytes))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentPresentedEmbeddedResource))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentTextFileReadRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentTextFileWriteRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentTextFileWriteResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentEnvironmentVariable))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentTerminalCreateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentTerminalExit))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentTerminalOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentToolPresentation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentHostRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentProviderRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentRuntimePolicyKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentClientToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentShellTool))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAccountUsageSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmSetupConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedTool))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentHostedToolCallStartedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentHostedToolCallProgressEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentHostedToolCallCompletedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentCitationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentCitationsSnapshotEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentCompactedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentImageOutputEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentResourceSelectionChangedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentToolPresentationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentContentObservationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentContentObservationKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentContentObservationMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmChatMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmTokenization))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmToken))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmEmbeddingRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmEmbeddingResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmEmbeddingUsage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentContext))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentContextEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LlmAgentContextStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ConnectContinuationScopeIdentity))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureApiMode>? _LlmAzureApiMode;

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureApiMode> LlmAzureApiMode
        {
            get => _LlmAzureApiMode ?? (_LlmAzureApiMode = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureApiMode>)Options.GetTypeInfo(typeof(global::LlmAzureApiMode)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureApiMode> Create_LlmAzureApiMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LlmAzureApiMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureApiMode> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::LlmAzureApiMode>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::LlmAzureApiMode>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureAuthenticationMode>? _LlmAzureAuthenticationMode;

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureAuthenticationMode> LlmAzureAuthenticationMode
        {
            get => _LlmAzureAuthenticationMode ?? (_LlmAzureAuthenticationMode = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureAuthenticationMode>)Options.GetTypeInfo(typeof(global::LlmAzureAuthenticationMode)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureAuthenticationMode> Create_LlmAzureAuthenticationMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LlmAzureAuthenticationMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureAuthenticationMode> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::LlmAzureAuthenticationMode>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::LlmAzureAuthenticationMode>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureCloud>? _LlmAzureCloud;

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureCloud> LlmAzureCloud
        {
            get => _LlmAzureCloud ?? (_LlmAzureCloud = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureCloud>)Options.GetTypeInfo(typeof(global::LlmAzureCloud)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureCloud> Create_LlmAzureCloud(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LlmAzureCloud>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureCloud> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::LlmAzureCloud>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::LlmAzureCloud>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureConfiguration>? _LlmAzureConfiguration;

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureConfiguration> LlmAzureConfiguration
        {
            get => _LlmAzureConfiguration ?? (_LlmAzureConfiguration = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureConfiguration>)Options.GetTypeInfo(typeof(global::LlmAzureConfiguration)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureConfiguration> Create_LlmAzureConfiguration(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LlmAzureConfiguration>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAzureConfiguration> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LlmAzureConfiguration>
                {
                    ObjectCreator = static () => new global::LlmAzureConfiguration(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LlmAzureConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LlmAzureConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(), TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LlmAzureConfiguration>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
