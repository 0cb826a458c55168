/*
 * Supplies System.Text.Json with fixed metadata for the LLM connection model, so the listed types
 * are read and written from prebuilt property lists, creators and accessors rather than by
 * reflecting over them at run time. The options attribute registers seven converters and asks for
 * metadata only, which is why the object info below has no serialize handler. For
 * LlmAcpAuthenticationMethod, four property descriptors carry getters, setters routed through
 * unsafe accessors, and required and nullability flags, while a separate parameter list marks Id
 * and Name as member initializers. LlmAcpConfiguration metadata is resolved lazily through Options
 * and cached in a field, and it is built by pairing an argument-array creator with parameter
 * positions.
 */
#pragma warning disable CS0103, CS0169, CS0612, CS0618, CS0219, CS1591
#nullable disable annotations // Nullable annotations are specified in property/parameter metadata.
#nullable disable warnings // Nullable warnings may not match those of the type being serialized.

namespace Taldenix.Inference.Connect.LLM
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated serializer metadata for the LLM host/runtime wire model.
    /// </summary>
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = new global::System.Type[] { typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginTerminalRequest>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>) })]
    [JsonSerializable(typeof(global::System.Text.Json.Nodes.JsonObject))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmVertexCacheStaging))]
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
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCapabilities))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentIsolatedRuntimeState))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentAdoptedRuntimeState))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpToolRelayConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotEndpointMode))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration))]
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
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginOptions))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedLoginState))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginResult))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateCommitResult))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmConnection))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.XaiMultiAgentControls))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTurnRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmFileCapabilities))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheCreate))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheCreateCorrelation))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCache))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheUsage))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheList))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCachePage))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheDeleteResult))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheUnavailableReason))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheMutation))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentShellRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationContent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedContentBlock))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBody))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionCancelled))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolLocation))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedContent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedDiff))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedTerminal))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentAnnotations))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedText))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedImage))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedAudio))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceLink))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceText))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBytes))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedEmbeddedResource))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteResult))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostRuntimePolicy))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentProviderRuntimePolicy))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentClientToolDefinition))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentShellTool))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAccountUsageSnapshot))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmSetupConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedTool))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallStartedEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCitationEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCitationsSnapshotEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCompactedEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentImageOutputEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSelectionChangedEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationEvent))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationKind))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationMode))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatMessage))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmTokenization))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmToken))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingRequest))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContext))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextEntry))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextStatus))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.ConnectContinuationScopeIdentity))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        // Cache for the LlmAcpConfiguration property; it stays null until that property is first
        // read and then holds the instance returned by Options.
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration> _LlmAcpConfiguration;
        // Binds at run time to the Id setter of LlmAcpAuthenticationMethod, with the instance as
        // the first argument, so the Id descriptor can assign the property whatever the setter's
        // accessibility or init-only status, without reflection; if no matching set_Id exists, the
        // first call throws MissingMethodException.
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Id")]
        static extern void __set_LlmAcpAuthenticationMethod_Id(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod obj, string value);

        // Same binding for the Name setter; the Setter lambda of the Name descriptor is its only
        // caller in this code.
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Name")]
        static extern void __set_LlmAcpAuthenticationMethod_Name(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod obj, string value);

        // Same binding for Description, which the property list below treats as optional, so this
        // setter runs only when the JSON carries a Description value.
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Description")]
        static extern void __set_LlmAcpAuthenticationMethod_Description(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod obj, string value);

        // Unlike the string setters, this one takes the LlmAcpAuthenticationFlow value type, so
        // the Flow Setter lambda passes the value through without a null-forgiving operator.
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Flow")]
        static extern void __set_LlmAcpAuthenticationMethod_Flow(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod obj, global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow value);

        // Get-only auto-property, so by language rules it can be assigned only while the context
        // is being constructed; it has no lazy fallback like LlmAcpConfiguration.
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration> LlmAcpAuthenticationConfiguration { get; }

        // Metadata for the flow type that the Flow descriptor of LlmAcpAuthenticationMethod reads
        // and writes.
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow> LlmAcpAuthenticationFlow { get; }

        // Metadata for the authentication method type whose four property descriptors and two
        // member-initializer parameters are described below.
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod> LlmAcpAuthenticationMethod { get; }

        // Metadata for the type that the LlmAcpConfiguration creator casts args[0] to when it
        // fills Profile.
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile> LlmAgentRuntimeProfile { get; }

        // Metadata for the type that the LlmAcpConfiguration creator casts args[1] to when it
        // fills State.
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration> LlmAgentRuntimeStateConfiguration { get; }

        // Builds one descriptor per serialized property of LlmAcpAuthenticationMethod, each
        // pairing a getter lambda with a setter that goes through the matching unsafe accessor,
        // then tightens the descriptors with required and nullability flags after creation. The
        // options argument is the instance the descriptors belong to.
        private static JsonPropertyInfo[] LlmAcpAuthenticationMethodPropInit(JsonSerializerOptions options)
        {
            // Fixed length of four with slots 0 to 3 holding Id, Name, Description and Flow;
            // adding a serialized property means growing this array and filling the new slot, or
            // the leftover null entry reaches the caller.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            // Id descriptor: a null Converter lets the converter come from options, a null
            // JsonPropertyName keeps the JSON name equal to PropertyName, and the attribute
            // provider is found lazily by reflecting for an instance property named Id of type
            // string, public or not.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod)obj).Id,
                Setter = static (obj, value) => __set_LlmAcpAuthenticationMethod_Id((global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // The flags below are set on the created JsonPropertyInfo, not on the values record,
            // so they must follow creation.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // With IsRequired, deserializing JSON that lacks Id throws JsonException instead of
            // leaving the property unset.
            properties[0].IsRequired = true;
            // When the options enable RespectNullableAnnotations, a false IsGetNullable makes
            // serializing an object whose Id is null throw; otherwise the flag has no effect.
            properties[0].IsGetNullable = false;
            // Likewise, a false IsSetNullable makes reading a JSON null into Id throw under
            // RespectNullableAnnotations.
            properties[0].IsSetNullable = false;

            // Name descriptor, the same shape as Id except for its getter, its setter accessor and
            // the reflected property name.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod)obj).Name,
                Setter = static (obj, value) => __set_LlmAcpAuthenticationMethod_Name((global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Name is required on read too, so a JSON object with Id and Flow but no Name fails
            // with JsonException.
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            // Name also rejects null on read and on write when nullable annotations are respected,
            // matching Id.
            properties[1].IsSetNullable = false;

            // Description descriptor, the same shape as Id and Name up to creation; what differs
            // is what happens after it.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod)obj).Description,
                Setter = static (obj, value) => __set_LlmAcpAuthenticationMethod_Description((global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod).GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // No required or nullability flags follow, so a missing Description is accepted on
            // read and a null one is written and read as null.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Flow descriptor typed as the enum; with Converter null, the enum's text or number
            // form depends on converters in options or on the enum type itself.
            var info3 = new JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod)obj).Flow,
                Setter = static (obj, value) => __set_LlmAcpAuthenticationMethod_Flow((global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Flow",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod).GetProperty("Flow", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Only IsRequired is set here, since an enum value cannot be null and the nullability
            // flags would not apply.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // A payload without Flow therefore fails on read, just like one without Id or Name.
            properties[3].IsRequired = true;

            // The caller receives the descriptors in slot order Id, Name, Description, Flow.
            return properties;
        }

        // Lists Id and Name as member initializers, so during deserialization their values are
        // gathered into an argument array at positions 0 and 1 and handed to the object creator
        // instead of being set one by one. Flow and Description are absent here and go through
        // their setters.
        private static JsonParameterInfoValues[] LlmAcpAuthenticationMethodCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Parameters are matched to properties by name, so this must stay equal to the Id
                // property name for the JSON value to land in slot 0.
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        // Public entry to LlmAcpConfiguration metadata, typed so callers can pass it straight to
        // JsonSerializer overloads that take a JsonTypeInfo<T>.
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration> LlmAcpConfiguration
        {
            // The first read asks Options for the metadata and stores the cast result; later reads
            // return the field. The ??= takes no lock, so two threads reading first can both call
            // GetTypeInfo and either result is kept.
            get => _LlmAcpConfiguration ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration));
        }

        // Produces LlmAcpConfiguration metadata for the given options: it uses the metadata from
        // the runtime-converter check when that check succeeds, otherwise it builds object
        // metadata from a creator, property and parameter initializers, and a strict
        // unmapped-member rule.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration> Create_LlmAcpConfiguration(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The out value is used only when the call returns true; on false the block below
            // builds object metadata from scratch.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration> jsonTypeInfo))
            {
                // ObjectCreator is null, so deserialization always goes through the parameterized
                // creator and the argument array it receives.
                var objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration>
                {
                    // Indexes into args follow the Position values from
                    // LlmAcpConfigurationCtorParamInit: Profile at 0, State at 1, Authentication
                    // at 2. Reordering either side without the other makes these casts throw
                    // InvalidCastException. The lambda builds with the parameterless constructor
                    // and fills the three members from the array; the property initializer
                    // captures options, so unlike its neighbours it is not static.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration() { Profile = (global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)args[0], State = (global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration)args[1], Authentication = (global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration)args[2] },
                    PropertyMetadataInitializer = _ => LlmAcpConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAcpConfigurationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // Turns the values record into live metadata bound to these options; the flags
                // below are set on the result, not on the record.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration>(options, objectInfo);
                // No type-level number handling, so numbers inside LlmAcpConfiguration follow the
                // options and per-property settings.
                jsonTypeInfo.NumberHandling = default;
                // Disallow makes deserializing a JSON object with a property that
                // LlmAcpConfiguration does not map throw JsonException, rather than skipping it
                // silently. The rule is set only in this branch, not on metadata taken from the
                // converter check.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Runs on both branches, so the returned metadata always names this context as the
            // resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
