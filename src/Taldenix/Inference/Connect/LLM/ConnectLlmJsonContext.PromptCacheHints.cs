/*
 * Supplies System.Text.Json metadata for the prompt-cache hint types and for the message
 * attachment hierarchy in this serializer context. Each public property resolves a typed
 * JsonTypeInfo through Options on first access and then keeps it. Each Create method first lets a
 * converter registered in the options claim the type. Otherwise it builds object or enum metadata,
 * then marks this context as the resolver the metadata came from. Attachments are read and written
 * polymorphically through a "type" discriminator, while LlmPromptCacheHint is a plain object with
 * two enum-valued properties described by LlmPromptCacheHintPropInit.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

// Metadata mode produces type descriptions only, so the Create methods leave SerializeHandler null
// and reads and writes go through the general converters. The converters listed here become part
// of the context's default options. For any type one of them handles,
// TryGetTypeInfoForRuntimeCustomConverter succeeds and the object or enum metadata built in the
// Create methods is skipped. Each JsonSerializable entry names a root type this context must
// describe.
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = [ typeof(Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLoginServices>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>), typeof(Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<ILlmAuthPrompt>) ])]
[JsonSerializable(typeof(global::System.Text.Json.Nodes.JsonObject))]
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
[JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
[JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
[JsonSerializable(typeof(LlmAgentContextEntry))]
[JsonSerializable(typeof(LlmAgentContextStatus))]
[JsonSerializable(typeof(ConnectContinuationScopeIdentity))]
[global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    // Describes LlmMessageAttachment only as a polymorphic root, with no creator and no properties
    // of its own. Reading therefore depends on the discriminator selecting one of the derived
    // types listed below, and each of those carries its own metadata.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmMessageAttachment> Create_LlmMessageAttachment(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered in the options for this exact type takes precedence. In that case
        // jsonTypeInfo already wraps that converter and the object description below is never
        // built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmMessageAttachment>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmMessageAttachment> jsonTypeInfo))
        {
            // The description only has to say how to pick a concrete type, so most of its slots
            // are null.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmMessageAttachment> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmMessageAttachment>
            {
                // A null ObjectCreator means the base type cannot be created from this metadata,
                // so a payload must name a derived type to be deserialized.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmMessageAttachmentPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
                {
                    // An unrecognized "type" value fails on read instead of falling back to the
                    // base type, and serializing an instance whose runtime type is not listed
                    // throws. For example, {"type":"file", ...} is read as LlmFileReference, and
                    // writing an LlmResourceAttachment emits "type":"workspace-resource". A new
                    // attachment subtype needs its own entry here with a distinct discriminator
                    // before it can be written.
                    IgnoreUnrecognizedTypeDiscriminators = false,
                    TypeDiscriminatorPropertyName = "type",
                    UnknownDerivedTypeHandling = global::System.Text.Json.Serialization.JsonUnknownDerivedTypeHandling.FailSerialization,
                    DerivedTypes =
                    {
                        new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Common.LLM.LlmAttachment), "binary"),
                        new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Common.LLM.LlmFileReference), "file"),
                        new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Common.LLM.LlmResourceAttachment), "workspace-resource"),
                    }
                },
                TypeClassifierFactory = null,
            };
            // CreateObjectInfo binds the description to these options. The property initializer is
            // held as a delegate, so the property list is produced when the metadata is
            // configured, not at this call.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null leaves number handling to whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }
        // Set on both branches, including the converter-backed one, so the returned metadata
        // always reports this context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    // Returns an empty array because the base type contributes no serialized members. Apart from
    // the discriminator, every member on the wire comes from the chosen derived type's metadata.
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmMessageAttachmentPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        return global::System.Array.Empty<global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo>();
    }
    // On first access, metadata is resolved through Options and stored in the backing field; later
    // accesses return the stored instance. The cast relies on Options returning metadata for the
    // requested type, and the null-forgiving operator asserts that a result exists.
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint> LlmPromptCacheHint => _LlmPromptCacheHint ?? (_LlmPromptCacheHint = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint))!);

    // Builds plain object metadata for LlmPromptCacheHint, which is created through its
    // parameterless constructor and filled in property by property on read.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint> Create_LlmPromptCacheHint(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for the hint registered in the options replaces all of the object metadata
        // below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint> jsonTypeInfo))
        {
            // Empty PolymorphismOptions mean no discriminator is read or written for the hint. The
            // constructor reflection lookup runs only if attributes on the constructor are
            // requested.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint>
            {
                // Deserialization creates an empty hint and then assigns Scope and Retention
                // through the setters described in LlmPromptCacheHintPropInit. A member absent
                // from the JSON keeps the value the constructor gave it.
                ObjectCreator = () => new global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmPromptCacheHintPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };
            // The two property descriptions are supplied lazily through
            // PropertyMetadataInitializer, which calls LlmPromptCacheHintPropInit with the same
            // options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null defers number handling for the hint to the options.
            jsonTypeInfo.NumberHandling = null;
        }
        // Marks this context as the origin, whether the metadata came from a converter or from the
        // description above.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    // Describes the hint's two properties in array order, Scope first and Retention second.
    // Without an explicit ordering attribute, that is also the order in which they are written.
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmPromptCacheHintPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The array length must equal the number of slots filled below, because each slot becomes
        // one serialized property.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
        // No converter is fixed for Scope, so its converter comes from the LlmPromptCacheScope
        // enum metadata that the options resolve. A null IgnoreCondition leaves the skipping of
        // default or null values to the options.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope>
        {
            // With JsonPropertyName null, the JSON name is derived from PropertyName through the
            // options' naming policy; under a camel-case policy, for instance, Scope is written as
            // "scope". Writes go through __set_LlmPromptCacheHint_Scope, not a direct assignment.
            // The attribute provider finds the property by name and LlmPromptCacheScope type only
            // when attributes are requested.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint)obj).Scope,
            Setter = static (obj, value) => __set_LlmPromptCacheHint_Scope((global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Scope",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint).GetProperty("Scope", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope), global::System.Array.Empty<global::System.Type>(), null)
        };
        // CreatePropertyInfo binds the Scope description to these options before it is stored in
        // slot 0.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Retention mirrors Scope: the same declaring type, a converter taken from the options'
        // LlmPromptCacheRetention metadata, a helper setter and a reflection lookup by name and
        // type.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention>
        {
            // The getter casts the boxed object to LlmPromptCacheHint. This metadata is attached
            // only to that type, so the instance being written is always a hint.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint)obj).Retention,
            Setter = static (obj, value) => __set_LlmPromptCacheHint_Retention((global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Retention",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheHint).GetProperty("Retention", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention), global::System.Array.Empty<global::System.Type>(), null)
        };
        // Slot 1 holds Retention, so it is written after Scope.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        // Returned to the object metadata, which attaches both properties when it is configured.
        return properties;
    }
    // Resolves and keeps the retention enum metadata in the same way as the LlmPromptCacheHint
    // accessor.
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention> LlmPromptCacheRetention => _LlmPromptCacheRetention ?? (_LlmPromptCacheRetention = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention))!);

    // Enums are treated as single values, not objects, so no creator or property list is needed
    // here, only a converter.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention> Create_LlmPromptCacheRetention(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for this enum in the options wins. A string enum converter registered there,
        // for example, changes how Retention is written without any change to this code.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention> jsonTypeInfo))
        {
            // Otherwise the default enum converter is used, which writes the enum's underlying
            // integer; a member whose value is 2 appears as 2 in JSON, and reading accepts that
            // number back.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Common.LLM.LlmPromptCacheRetention>(options));
        }
        // Set on both branches so callers see this context as the origin of the enum metadata.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    // Resolves and keeps the scope enum metadata on first access, like the other accessors.
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope> LlmPromptCacheScope => _LlmPromptCacheScope ?? (_LlmPromptCacheScope = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope))!);

    // Mirrors Create_LlmPromptCacheRetention for the scope enum. Changing how one of the two enums
    // is serialized leaves the other as it is, so the two hint properties can end up in different
    // JSON forms.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope> Create_LlmPromptCacheScope(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for LlmPromptCacheScope in the options takes the place of the default enum
        // handling.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope> jsonTypeInfo))
        {
            // The default enum converter writes the scope as its underlying integer unless the
            // options say otherwise.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Common.LLM.LlmPromptCacheScope>(options));
        }
        // Marks this context as the origin before the metadata is returned.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    // Metadata for LlmProviderControls is resolved through Options on the first read and kept in
    // its backing field for later reads.
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmProviderControls> LlmProviderControls => _LlmProviderControls ?? (_LlmProviderControls = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmProviderControls>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmProviderControls))!);
}
