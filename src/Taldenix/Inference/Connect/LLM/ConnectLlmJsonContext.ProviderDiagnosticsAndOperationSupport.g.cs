namespace Taldenix.Inference.Connect.LLM;

using Taldenix.Inference.Connect.Contracts.Responses.Items;
using Taldenix.Inference.Connect.Contracts.Tools;
using Taldenix.Inference.Connect.LLM.Internal;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CommonLlm = Taldenix.Inference.Common.LLM;

[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata,
    Converters = [
        typeof(LlmAgentContextJsonConverter),
        typeof(CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>),
        typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginServices>),
        typeof(CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>),
        typeof(CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>),
        typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>),
        typeof(CallerAuthorityConverter<ILlmAuthPrompt>),
    ])]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonObject))]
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
[JsonSerializable(typeof(CommonLlm.LlmInferenceRequest))]
[JsonSerializable(typeof(CommonLlm.LlmHostedTool))]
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
[JsonSerializable(typeof(AgentContextFormat3))]
[JsonSerializable(typeof(LegacyAgentContext))]
[JsonSerializable(typeof(LlmAgentContextEntry))]
[JsonSerializable(typeof(LlmAgentContextStatus))]
[JsonSerializable(typeof(ConnectContinuationScopeIdentity))]
[GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<LlmOperationSupport>? _LlmOperationSupport;

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Kind")]
    private static extern void __set_LlmOmittedAttachment_Kind(LlmOmittedAttachment obj, CommonLlm.LlmBinaryKind value);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_FileName")]
    private static extern void __set_LlmOmittedAttachment_FileName(LlmOmittedAttachment obj, string? value);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Index")]
    private static extern void __set_LlmOmittedAttachment_Index(LlmOmittedAttachment obj, int value);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ToolCallId")]
    private static extern void __set_LlmOmittedAttachment_ToolCallId(LlmOmittedAttachment obj, string? value);

    private JsonTypeInfo<LlmOmittedAttachment> Create_LlmOmittedAttachment(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmOmittedAttachment>(options, out JsonTypeInfo<LlmOmittedAttachment> jsonTypeInfo))
        {
            JsonObjectInfoValues<LlmOmittedAttachment> objectInfo = new JsonObjectInfoValues<LlmOmittedAttachment>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new LlmOmittedAttachment((CommonLlm.LlmBinaryKind)args[0], (string)args[1], (int)args[2], (string?)args[3]),
                PropertyMetadataInitializer = _ => LlmOmittedAttachmentPropInit(options),
                ConstructorParameterMetadataInitializer = LlmOmittedAttachmentCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(LlmOmittedAttachment).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, [typeof(CommonLlm.LlmBinaryKind), typeof(string), typeof(int), typeof(string)], modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions(),
                TypeClassifierFactory = null
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LlmOmittedAttachment>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] LlmOmittedAttachmentPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

        JsonPropertyInfoValues<CommonLlm.LlmBinaryKind> info0 = new JsonPropertyInfoValues<CommonLlm.LlmBinaryKind>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(LlmOmittedAttachment),
            Converter = null,
            Getter = static obj => ((LlmOmittedAttachment)obj).Kind,
            Setter = static (obj, value) => __set_LlmOmittedAttachment_Kind((LlmOmittedAttachment)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Kind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(LlmOmittedAttachment).GetProperty("Kind", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(CommonLlm.LlmBinaryKind), types: [], modifiers: null),
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo<CommonLlm.LlmBinaryKind>(options, info0);

        JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(LlmOmittedAttachment),
            Converter = null,
            Getter = static obj => ((LlmOmittedAttachment)obj).FileName,
            Setter = static (obj, value) => __set_LlmOmittedAttachment_FileName((LlmOmittedAttachment)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "FileName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(LlmOmittedAttachment).GetProperty("FileName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: [], modifiers: null),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        JsonPropertyInfoValues<int> info2 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(LlmOmittedAttachment),
            Converter = null,
            Getter = static obj => ((LlmOmittedAttachment)obj).Index,
            Setter = static (obj, value) => __set_LlmOmittedAttachment_Index((LlmOmittedAttachment)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Index",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(LlmOmittedAttachment).GetProperty("Index", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: [], modifiers: null),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

        JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(LlmOmittedAttachment),
            Converter = null,
            Getter = static obj => ((LlmOmittedAttachment)obj).ToolCallId,
            Setter = static (obj, value) => __set_LlmOmittedAttachment_ToolCallId((LlmOmittedAttachment)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ToolCallId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(LlmOmittedAttachment).GetProperty("ToolCallId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: [], modifiers: null),
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

        return properties;
    }

    private static JsonParameterInfoValues[] LlmOmittedAttachmentCtorParamInit() => [
        new JsonParameterInfoValues
        {
            Name = "Kind",
            ParameterType = typeof(CommonLlm.LlmBinaryKind),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "FileName",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Index",
            ParameterType = typeof(int),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "ToolCallId",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        }];

    public JsonTypeInfo<LlmOperationSupport> LlmOperationSupport => _LlmOperationSupport ?? (_LlmOperationSupport = (JsonTypeInfo<LlmOperationSupport>)Options.GetTypeInfo(typeof(LlmOperationSupport)));

    private JsonTypeInfo<LlmOperationSupport> Create_LlmOperationSupport(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmOperationSupport>(options, out JsonTypeInfo<LlmOperationSupport> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<LlmOperationSupport>(options, JsonMetadataServices.GetEnumConverter<LlmOperationSupport>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private JsonTypeInfo<LlmProviderDiagnostics>? _LlmProviderDiagnostics;
    public JsonTypeInfo<LlmProviderDiagnostics> LlmProviderDiagnostics => _LlmProviderDiagnostics ?? (_LlmProviderDiagnostics = (JsonTypeInfo<LlmProviderDiagnostics>)Options.GetTypeInfo(typeof(LlmProviderDiagnostics)));

    private JsonTypeInfo<LlmProviderDiagnostics> Create_LlmProviderDiagnostics(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmProviderDiagnostics>(options, out JsonTypeInfo<LlmProviderDiagnostics> jsonTypeInfo))
        {
            JsonObjectInfoValues<LlmProviderDiagnostics> objectInfo = new JsonObjectInfoValues<LlmProviderDiagnostics>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new LlmProviderDiagnostics((int)args[0], (string?)args[1], (string?)args[2]),
                PropertyMetadataInitializer = _ => LlmProviderDiagnosticsPropInit(options),
                ConstructorParameterMetadataInitializer = LlmProviderDiagnosticsCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(LlmProviderDiagnostics).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, [typeof(int), typeof(string), typeof(string)], modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions(),
                TypeClassifierFactory = null
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LlmProviderDiagnostics>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
