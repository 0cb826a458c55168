#pragma warning disable CS0618

namespace Taldenix.Inference.Connect.LLM
{
    using System;
    using System.CodeDom.Compiler;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Taldenix.Inference.Common.LLM;
    using Taldenix.Inference.Common.Media;

    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = new Type[] {
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginTerminalRequest>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>)
})]
    [JsonSerializable(typeof(JsonObject))]
    [JsonSerializable(typeof(LlmVertexCacheStaging))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureCloud))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalSecret))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalCertificate))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId))]
    [JsonSerializable(typeof(LlmAgentRuntimeProfile))]
    [JsonSerializable(typeof(LlmAgentCapabilities))]
    [JsonSerializable(typeof(LlmAgentRuntimeStateConfiguration))]
    [JsonSerializable(typeof(LlmAgentIsolatedRuntimeState))]
    [JsonSerializable(typeof(LlmAgentAdoptedRuntimeState))]
    [JsonSerializable(typeof(LlmAcpConfiguration))]
    [JsonSerializable(typeof(LlmAcpToolRelayConfiguration))]
    [JsonSerializable(typeof(LlmCopilotEndpointMode))]
    [JsonSerializable(typeof(LlmCopilotConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAgentAuthentication))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotExplicitGitHubToken))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotRuntimeAccount))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginScope))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeAuthenticationSnapshot))]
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
    [JsonSerializable(typeof(global::Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedTool))]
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
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
    [JsonSerializable(typeof(LlmAgentContextEntry))]
    [JsonSerializable(typeof(LlmAgentContextStatus))]
    [JsonSerializable(typeof(ConnectContinuationScopeIdentity))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] LlmExplicitCacheReferencePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];
            JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>> info0 = new JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LlmExplicitCacheReference),
                Converter = null,
                Getter = static obj => ((LlmExplicitCacheReference)obj).ExpiresAt,
                Setter = static (obj, value) => __set_LlmExplicitCacheReference_ExpiresAt((LlmExplicitCacheReference)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LlmExplicitCacheReference).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LlmExplicitCacheReference),
                Converter = null,
                Getter = static obj => ((LlmExplicitCacheReference)obj).ResourceName,
                Setter = static (obj, value) => __set_LlmExplicitCacheReference_ResourceName((LlmExplicitCacheReference)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ResourceName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LlmExplicitCacheReference).GetProperty("ResourceName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            ((JsonPropertyInfo)properties[1]).IsRequired = true;
            ((JsonPropertyInfo)properties[1]).IsGetNullable = false;
            ((JsonPropertyInfo)properties[1]).IsSetNullable = false;
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LlmExplicitCacheReference),
                Converter = null,
                Getter = static obj => ((LlmExplicitCacheReference)obj).ModelId,
                Setter = static (obj, value) => __set_LlmExplicitCacheReference_ModelId((LlmExplicitCacheReference)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ModelId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LlmExplicitCacheReference).GetProperty("ModelId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            ((JsonPropertyInfo)properties[2]).IsRequired = true;
            ((JsonPropertyInfo)properties[2]).IsGetNullable = false;
            ((JsonPropertyInfo)properties[2]).IsSetNullable = false;
            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LlmExplicitCacheReference),
                Converter = null,
                Getter = static obj => ((LlmExplicitCacheReference)obj).ScopeId,
                Setter = static (obj, value) => __set_LlmExplicitCacheReference_ScopeId((LlmExplicitCacheReference)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ScopeId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LlmExplicitCacheReference).GetProperty("ScopeId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            ((JsonPropertyInfo)properties[3]).IsRequired = true;
            ((JsonPropertyInfo)properties[3]).IsGetNullable = false;
            ((JsonPropertyInfo)properties[3]).IsSetNullable = false;
            return properties;
        }

        private static JsonParameterInfoValues[] LlmExplicitCacheReferenceCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "ResourceName",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "ModelId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "ScopeId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "ExpiresAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        public JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmFileReference> LlmFileReference
        {
            get => this._LlmFileReference ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmFileReference>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmFileReference));
        }

        private JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmFileReference> Create_LlmFileReference(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmFileReference>(options, out JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmFileReference>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmFileReference> objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmFileReference>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new Taldenix.Inference.Common.LLM.LlmFileReference((ProviderFileReference)args[0]),
                    PropertyMetadataInitializer = _ => LlmFileReferencePropInit(options),
                    ConstructorParameterMetadataInitializer = LlmFileReferenceCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmFileReference).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(ProviderFileReference)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Common.LLM.LlmFileReference>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] LlmFileReferencePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];
            JsonPropertyInfoValues<ProviderFileReference> info0 = new JsonPropertyInfoValues<ProviderFileReference>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmFileReference),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmFileReference)obj).File,
                Setter = static (obj, value) => __set_LlmFileReference_File((global::Taldenix.Inference.Common.LLM.LlmFileReference)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "File",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmFileReference).GetProperty("File", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(ProviderFileReference), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            ((JsonPropertyInfo)properties[0]).IsRequired = true;
            ((JsonPropertyInfo)properties[0]).IsGetNullable = false;
            ((JsonPropertyInfo)properties[0]).IsSetNullable = false;
            return properties;
        }
    }
}
