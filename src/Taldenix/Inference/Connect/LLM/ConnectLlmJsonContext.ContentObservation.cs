/*
 * Supplies System.Text.Json metadata for the content-observation event, the two enums it carries
 * and its content-block element type. It sits in one part of a partial context class whose
 * attributes list every serializable type and the converters applied to them. Each public property
 * builds its JsonTypeInfo from the context's Options on first read and keeps it in the property's
 * backing field, so later reads return that same instance. Building the event's info first asks
 * for a converter registered on the options at runtime. Only when none applies is object metadata
 * assembled, with deserialization going through the event's seven-argument constructor. Either way
 * the result is stamped with this context as its originating resolver.
 */
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
///     Source-generated JSON metadata for this assembly.
/// </summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata,
    Converters =
    [
        typeof(LlmAgentContextJsonConverter),
        typeof(CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>),
        typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginServices>),
        typeof(CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>),
        typeof(CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>),
        typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>),
        typeof(CallerAuthorityConverter<ILlmAuthPrompt>)
    ])]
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
[JsonSerializable(typeof(LlmInferenceRequest))]
[JsonSerializable(typeof(LlmHostedTool))]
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
[global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
internal sealed partial
    class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    public JsonTypeInfo<LlmAgentContentObservationEvent> LlmAgentContentObservationEvent
    {
        // The ??= calls Create_LlmAgentContentObservationEvent only while the backing field is
        // null. Once a value is stored, every later read returns it for the lifetime of this
        // context instance.
        get => field ??= Create_LlmAgentContentObservationEvent(Options);
    }

    public JsonTypeInfo<LlmAgentContentObservationKind> LlmAgentContentObservationKind
    {
        // Built and cached the same way on first read; this enum is the type of the event's
        // constructor argument 3, so reading an event's kind relies on this info.
        get => field ??= Create_LlmAgentContentObservationKind(Options);
    }

    public JsonTypeInfo<LlmAgentContentObservationMode> LlmAgentContentObservationMode
    {
        // Cached on first read like the others; the mode enum supplies constructor argument 4 of
        // the event.
        get => field ??= Create_LlmAgentContentObservationMode(Options);
    }

    public JsonTypeInfo<LlmAgentPresentedContentBlock> LlmAgentPresentedContentBlock
    {
        // Element type of the IReadOnlyList passed as constructor argument 6, which holds the
        // blocks of content an observation event reports.
        get => field ??= Create_LlmAgentPresentedContentBlock(Options);
    }

    // Called from the LlmAgentContentObservationEvent getter with the context's options; whatever
    // it returns is what that getter caches.
    private JsonTypeInfo<LlmAgentContentObservationEvent> Create_LlmAgentContentObservationEvent(JsonSerializerOptions options)
    {
        // When the options carry a converter for this type added at runtime, the helper hands back
        // info built around it and the object metadata below is skipped. A false result means the
        // event is handled member by member through the metadata that follows.
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmAgentContentObservationEvent>(options, out var jsonTypeInfo))
        {
            // ObjectCreator is null, so deserialization collects the values and calls the
            // parameterized constructor, casting by position: three strings, the kind, the mode, a
            // bool and the content-block list. This position order must match the parameter order
            // from LlmAgentContentObservationEventCtorParamInit, or a cast throws at runtime. The
            // property initializer ignores its argument and uses the captured options. The
            // attribute provider uses reflection to find a public or non-public instance
            // constructor with exactly that signature.
            JsonObjectInfoValues<LlmAgentContentObservationEvent> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationEvent((string)args[0], (string)args[1], (string)args[2], (global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationKind)args[3], (global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationMode)args[4], (bool)args[5], (global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedContentBlock>)args[6]),
                PropertyMetadataInitializer = _ => LlmAgentContentObservationEventPropInit(options),
                ConstructorParameterMetadataInitializer = LlmAgentContentObservationEventCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationEvent).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [typeof(string), typeof(string), typeof(string), typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationKind), typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationMode), typeof(bool), typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedContentBlock>)], null),
                SerializeHandler = null,
                PolymorphismOptions = new(),
                TypeClassifierFactory = null,
            };

            // CreateObjectInfo combines the options with the values above into the type's
            // JsonTypeInfo. SerializeHandler was left null, matching the Metadata generation mode,
            // so writing walks the property metadata rather than a fast path. The two settings
            // after this line are applied before the info is returned and cached.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LlmAgentContentObservationEvent>(options, objectInfo);
            // Null sets no number handling for this type itself, leaving the handling to the
            // options and to any per-property settings.
            jsonTypeInfo.NumberHandling = null;
            // A JSON property that maps to no member or constructor parameter makes
            // deserialization throw a JsonException instead of being skipped. For example, an
            // event payload carrying one extra field is rejected outright rather than read with
            // that field dropped.
            jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        }

        // Set on both paths, including info obtained from a runtime converter, so the returned
        // info always reports this context as the resolver it came from.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
