namespace Taldenix.Inference.Connect.LLM
{
    using System;
    using System.Buffers;
    using System.Buffers.Binary;
    using System.CodeDom.Compiler;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    using global::Taldenix.Inference.Connect.LLM;
    
    /// <summary>Provides a strongly-typed <see cref="JsonSerializerContext"/> for serializing and deserializing types in the current namespace.</summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata,
        Converters = new global::System.Type[] { typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLoginServices>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>),typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAuthPrompt>) })]
    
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
    [GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class ConnectLlmJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput>? _LlmHostedImageOutput;

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Results")]
        private static extern void __set_LlmHostedDocumentSearchOutput_Results(global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput @obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch> value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Resources")]
        private static extern void __set_LlmHostedDocumentSearchOutput_Resources(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput @obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor> value);

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput> Create_LlmHostedDocumentSearchOutput(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput>(options, out JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput((global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch>)args[0]),
                    PropertyMetadataInitializer = _ => LlmHostedDocumentSearchOutputPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmHostedDocumentSearchOutputCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch>)}, null),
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

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmHostedDocumentSearchOutputPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput)obj).Results,
                Setter = static (obj, value) => __set_LlmHostedDocumentSearchOutput_Results((global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput)obj, value!),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Results",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput).GetProperty("Results", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput)obj).Resources,
                Setter = static (obj, value) => __set_LlmHostedDocumentSearchOutput_Resources((global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput)obj, value!),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Resources",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput).GetProperty("Resources", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmHostedDocumentSearchOutputCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Results",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput> LlmHostedImageOutput
        {
            get => _LlmHostedImageOutput ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput> Create_LlmHostedImageOutput(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput>(options, out JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput((global::System.ReadOnlyMemory<byte>)args[0], (global::System.String)args[1]),
                    PropertyMetadataInitializer = _ => LlmHostedImageOutputPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmHostedImageOutputCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.ReadOnlyMemory<byte>),typeof(global::System.String)}, null),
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
    }
}
