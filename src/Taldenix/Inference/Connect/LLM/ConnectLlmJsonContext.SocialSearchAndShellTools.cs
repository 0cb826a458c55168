namespace Taldenix.Inference.Connect.LLM
{
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata, Converters = new System.Type[]{
        typeof(Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter),
        typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>),
        typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>),
        typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>),
        typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>),
        typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginTerminalRequest>),
        typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>)
    })]
    [System.Text.Json.Serialization.JsonSerializable(typeof(System.Text.Json.Nodes.JsonObject))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmVertexCacheStaging))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureApiMode))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureCloud))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalSecret))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalCertificate))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentCapabilities))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentIsolatedRuntimeState))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentAdoptedRuntimeState))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAcpConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAcpToolRelayConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmCopilotEndpointMode))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAcpAgentAuthentication))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmCopilotExplicitGitHubToken))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmCopilotRuntimeAccount))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginScope))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentRuntimeAuthenticationSnapshot))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginOptions))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentStagedLoginState))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginResult))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentStagedStateCommitResult))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmConnection))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.XaiMultiAgentControls))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentTurnRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmFileCapabilities))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCacheCreate))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCacheCreateCorrelation))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCache))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCacheUsage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCacheList))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCachePage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCacheDeleteResult))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCacheUnavailableReason))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmContextCacheMutation))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentShellRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationContent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedContentBlock))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBody))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPermissionCancelled))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentToolLocation))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedContent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedDiff))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedTerminal))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContentAnnotations))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedText))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedImage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedAudio))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceLink))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceText))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBytes))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentPresentedEmbeddedResource))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteResult))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentHostRuntimePolicy))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentProviderRuntimePolicy))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentClientToolDefinition))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentShellTool))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAccountUsageSnapshot))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmSetupConfiguration))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Common.LLM.LlmHostedTool))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallStartedEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentCitationEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentCitationsSnapshotEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentCompactedEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentImageOutputEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentResourceSelectionChangedEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContentObservationEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContentObservationKind))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContentObservationMode))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmChatMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmTokenization))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmToken))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmEmbeddingRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmEmbeddingResult))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContext))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContextEntry))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContextStatus))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.ConnectContinuationScopeIdentity))]
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class ConnectLlmJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Taldenix.Inference.Common.LLM.LlmSocialSearchTool>? _LlmSocialSearchTool;

        /// <summary>The JsonTypeInfo for Taldenix.Inference.Common.LLM.LlmShellSkill.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<Taldenix.Inference.Common.LLM.LlmShellSkill> LlmShellSkill { get; }

        /// <summary>The JsonTypeInfo for Taldenix.Inference.Common.LLM.LlmShellTool.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<Taldenix.Inference.Common.LLM.LlmShellTool> LlmShellTool { get; }

        [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Skills")]
        private static extern void __set_LlmShellTool_Skills(Taldenix.Inference.Common.LLM.LlmShellTool obj, System.Collections.Generic.IReadOnlyList<Taldenix.Inference.Common.LLM.LlmShellSkill> value);

        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmShellToolPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.Collections.Generic.IReadOnlyList<Taldenix.Inference.Common.LLM.LlmShellSkill>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Taldenix.Inference.Common.LLM.LlmShellTool),
                Converter = null,
                Getter = static (obj) => ((Taldenix.Inference.Common.LLM.LlmShellTool)obj).Skills,
                Setter = static (obj, value) => __set_LlmShellTool_Skills((Taldenix.Inference.Common.LLM.LlmShellTool)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Skills",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Taldenix.Inference.Common.LLM.LlmShellTool).GetProperty("Skills", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(System.Collections.Generic.IReadOnlyList<Taldenix.Inference.Common.LLM.LlmShellSkill>), System.Array.Empty<System.Type>(), null),
            };
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }

        private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]? LlmShellToolCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Skills",
                ParameterType = typeof(System.Collections.Generic.IReadOnlyList<Taldenix.Inference.Common.LLM.LlmShellSkill>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>The JsonTypeInfo for Taldenix.Inference.Common.LLM.LlmSocialSearchTool.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<Taldenix.Inference.Common.LLM.LlmSocialSearchTool> LlmSocialSearchTool
        {
            get => _LlmSocialSearchTool ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<Taldenix.Inference.Common.LLM.LlmSocialSearchTool>)Options.GetTypeInfo(typeof(Taldenix.Inference.Common.LLM.LlmSocialSearchTool));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Taldenix.Inference.Common.LLM.LlmSocialSearchTool> Create_LlmSocialSearchTool(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Taldenix.Inference.Common.LLM.LlmSocialSearchTool>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<Taldenix.Inference.Common.LLM.LlmSocialSearchTool> jsonTypeInfo))
            {
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<Taldenix.Inference.Common.LLM.LlmSocialSearchTool>
                {
                    ObjectCreator = () => new Taldenix.Inference.Common.LLM.LlmSocialSearchTool(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LlmSocialSearchToolPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(Taldenix.Inference.Common.LLM.LlmSocialSearchTool).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, System.Array.Empty<System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<Taldenix.Inference.Common.LLM.LlmSocialSearchTool>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
