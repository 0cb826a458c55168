#nullable enable
namespace Taldenix.Inference.Connect.LLM
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = [typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginTerminalRequest>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>)])]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonObject))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmVertexCacheStaging))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureCloud))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalSecret))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalCertificate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentIsolatedRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentAdoptedRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpToolRelayConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotEndpointMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAgentAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotExplicitGitHubToken))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotRuntimeAccount))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginScope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeAuthenticationSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginOptions))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedLoginState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateCommitResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmConnection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.XaiMultiAgentControls))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTurnRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmFileCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheCreate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheCreateCorrelation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCache))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheUsage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheList))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCachePage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheDeleteResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheUnavailableReason))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheMutation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentShellRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationContent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedContentBlock))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionCancelled))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolLocation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedContent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedDiff))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedTerminal))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentAnnotations))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedText))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedImage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedAudio))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceLink))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceText))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBytes))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedEmbeddedResource))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentProviderRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentClientToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentShellTool))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAccountUsageSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmSetupConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedTool))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallStartedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCitationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCitationsSnapshotEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCompactedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentImageOutputEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSelectionChangedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmTokenization))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmToken))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContext))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.ConnectContinuationScopeIdentity))]
    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest>? _LlmAgentTextFileWriteRequest;

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_MaxLines")]
        private static extern void __set_LlmAgentTextFileReadRequest_MaxLines(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest obj, uint? value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Scope")]
        private static extern void __set_LlmAgentTextFileReadRequest_Scope(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest obj, global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Path")]
        private static extern void __set_LlmAgentTextFileReadRequest_Path(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_StartLine")]
        private static extern void __set_LlmAgentTextFileReadRequest_StartLine(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest obj, uint? value);

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentTextFileReadRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest)obj).MaxLines,
                Setter = static (obj, value) => __set_LlmAgentTextFileReadRequest_MaxLines((global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MaxLines",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest).GetProperty("MaxLines", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(uint?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest)obj).Scope,
                Setter = static (obj, value) => __set_LlmAgentTextFileReadRequest_Scope((global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Scope",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest).GetProperty("Scope", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest)obj).Path,
                Setter = static (obj, value) => __set_LlmAgentTextFileReadRequest_Path((global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest)obj).StartLine,
                Setter = static (obj, value) => __set_LlmAgentTextFileReadRequest_StartLine((global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StartLine",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest).GetProperty("StartLine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(uint?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint?>(options, info3);

            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentTextFileReadRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Scope",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "StartLine",
                ParameterType = typeof(uint?),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MaxLines",
                ParameterType = typeof(uint?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for
        /// a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest> LlmAgentTextFileWriteRequest
        {
            get => _LlmAgentTextFileWriteRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest> Create_LlmAgentTextFileWriteRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest((global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope)args[0], (string)args[1], (string)args[2]),
                    PropertyMetadataInitializer = (System.Text.Json.Serialization.JsonSerializerContext _) => LlmAgentTextFileWriteRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentTextFileWriteRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof (global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope), typeof(string), typeof(string)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#nullable disable
