namespace Taldenix.Inference.Connect.LLM;

[System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata, Converters = new global::System.Type[] {
typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter),
typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>),
typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>),
typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>),
typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>),
typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginTerminalRequest>),
typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>)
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
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage>? _LlmEmbeddingUsage;

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Vectors")]
    private static extern void __set_LlmEmbeddingResult_Vectors(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult obj, global::System.Collections.Generic.IReadOnlyList<float[]> value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Usage")]
    private static extern void __set_LlmEmbeddingResult_Usage(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult obj, global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ModelId")]
    private static extern void __set_LlmEmbeddingResult_ModelId(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult obj, string value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ModelFingerprint")]
    private static extern void __set_LlmEmbeddingResult_ModelFingerprint(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult obj, string value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_TruncatedInputs")]
    private static extern void __set_LlmEmbeddingResult_TruncatedInputs(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult obj, global::System.Collections.Generic.IReadOnlyList<int> value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Diagnostics")]
    private static extern void __set_LlmEmbeddingResult_Diagnostics(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult obj, global::Taldenix.Inference.Connect.LLM.LlmProviderDiagnostics value);

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult> Create_LlmEmbeddingResult(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult>? jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult { Vectors = ((global::System.Collections.Generic.IReadOnlyList<float[]>)args[0]), Diagnostics = ((global::Taldenix.Inference.Connect.LLM.LlmProviderDiagnostics)args[1]) },
                PropertyMetadataInitializer = _ => LlmEmbeddingResultPropInit(options),
                ConstructorParameterMetadataInitializer = LlmEmbeddingResultCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmEmbeddingResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<float[]>> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj).Vectors,
            Setter = static (obj, value) => __set_LlmEmbeddingResult_Vectors((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Vectors",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult).GetProperty("Vectors", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<float[]>), global::System.Array.Empty<global::System.Type>(), null),
        };

        var info4 = properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        info4.IsRequired = true;
        info4.IsGetNullable = false;
        info4.IsSetNullable = false;

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage> info6 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj).Usage,
            Setter = static (obj, value) => __set_LlmEmbeddingResult_Usage((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Usage",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult).GetProperty("Usage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info8 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj).ModelId,
            Setter = static (obj, value) => __set_LlmEmbeddingResult_ModelId((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ModelId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult).GetProperty("ModelId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info8);

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info10 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj).ModelFingerprint,
            Setter = static (obj, value) => __set_LlmEmbeddingResult_ModelFingerprint((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ModelFingerprint",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult).GetProperty("ModelFingerprint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info10);

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<int>> info12 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj).TruncatedInputs,
            Setter = static (obj, value) => __set_LlmEmbeddingResult_TruncatedInputs((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TruncatedInputs",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult).GetProperty("TruncatedInputs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<int>), global::System.Array.Empty<global::System.Type>(), null),
        };

        var info16 = properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<int>>(options, info12);
        info16.IsGetNullable = false;
        info16.IsSetNullable = false;

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmProviderDiagnostics> info18 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj).Diagnostics,
            Setter = static (obj, value) => __set_LlmEmbeddingResult_Diagnostics((global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Diagnostics",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult).GetProperty("Diagnostics", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmProviderDiagnostics), global::System.Array.Empty<global::System.Type>(), null),
        };

        var info20 = properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info18);
        info20.IsRequired = true;
        info20.IsGetNullable = false;
        info20.IsSetNullable = false;

        return properties;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmEmbeddingResultCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Vectors",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<float[]>),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Diagnostics",
            ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmProviderDiagnostics),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        }
    };

    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage> LlmEmbeddingUsage => _LlmEmbeddingUsage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage));
}
