using System;
using System.CodeDom.Compiler;
using Taldenix.Inference.Connect.LLM.Internal;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Taldenix.Inference.Connect.LLM;

[GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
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
[JsonSerializable(typeof(AgentContextFormat3))]
[JsonSerializable(typeof(LegacyAgentContext))]
[JsonSerializable(typeof(LlmAgentContextEntry))]
[JsonSerializable(typeof(LlmAgentContextStatus))]
[JsonSerializable(typeof(ConnectContinuationScopeIdentity))]
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = new [] { typeof(LlmAgentContextJsonConverter), typeof(CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>), typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginServices>), typeof(CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>), typeof(CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>), typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>), typeof(CallerAuthorityConverter<ILlmAuthPrompt>) })]
internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<LlmEmbeddingRequest>? _LlmEmbeddingRequest;
    public JsonTypeInfo<Taldenix.Inference.Common.Embedding.EmbeddingInput> EmbeddingInput { get; }
    public JsonTypeInfo<LlmEmbeddingRequest> LlmEmbeddingRequest => _LlmEmbeddingRequest ??= (JsonTypeInfo<LlmEmbeddingRequest>)Options.GetTypeInfo(typeof(LlmEmbeddingRequest));

    private JsonTypeInfo<LlmEmbeddingRequest> Create_LlmEmbeddingRequest(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmEmbeddingRequest>(options, out JsonTypeInfo<LlmEmbeddingRequest> jsonTypeInfo))
        {
            JsonObjectInfoValues<LlmEmbeddingRequest> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new LlmEmbeddingRequest { ModelId = (string)args[0], Inputs = (IReadOnlyList<global::Taldenix.Inference.Common.Embedding.EmbeddingInput>)args[1] },
                PropertyMetadataInitializer = _ => LlmEmbeddingRequestPropInit(options),
                ConstructorParameterMetadataInitializer = LlmEmbeddingRequestCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(LlmEmbeddingRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<LlmEmbeddingRequest>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
