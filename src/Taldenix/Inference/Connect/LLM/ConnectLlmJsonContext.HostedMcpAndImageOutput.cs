#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
#nullable enable annotations

namespace Taldenix.Inference.Connect.LLM
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Provides a <see cref="JsonSerializerContext"/> instance for metadata relating to Connect LLM types.
    /// To improve performance, this <see cref="JsonSerializerContext"/> will emit optimized source code to avoid usage of reflection during JSON serialization and deserialization.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = new Type[] {typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Common.LLM.LlmAgentRuntimeLoginTerminalRequest>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Common.LLM.ILlmAuthPrompt>)})]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonObject))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmVertexCacheStaging))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureApiMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureAuthenticationMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureCloud))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureTokenAudience))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureEntraConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureIdentitySelection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureIdentitySelection.ServicePrincipalSecret))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureIdentitySelection.ServicePrincipalCertificate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureIdentitySelection.WorkloadIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureManagedIdentityId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureManagedIdentityId.ClientId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureManagedIdentityId.ResourceId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAzureManagedIdentityId.ObjectId))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentRuntimeProfile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentRuntimeStateConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentIsolatedRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentAdoptedRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAcpConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAcpToolRelayConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmCopilotEndpointMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmCopilotConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAcpAuthenticationConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAcpExternalAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAcpAgentAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAcpTerminalAuthentication))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAcpAuthenticationFlow))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAcpAuthenticationMethod))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmCopilotAuthenticationConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmCopilotExplicitGitHubToken))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmCopilotRuntimeAccount))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentRuntimeLoginScope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentRuntimeAuthenticationSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentRuntimeLoginOptions))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentStagedLoginState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentRuntimeLoginResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentStagedStateDisposition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentStagedStateSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentStagedStateCommitResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmConnection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.XaiMultiAgentControls))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentTurnRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmFileCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCacheCreate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCacheCreateCorrelation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCache))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCacheUsage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCacheList))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCachePage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCacheDeleteResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCacheUnavailableReason))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmContextCacheMutation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentShellRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPermissionChoiceKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPermissionResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentToolPresentationContent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedContentBlock))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedResourceBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPermissionCancelled))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentCallbackScope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPermissionChoice))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPermissionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPermissionSelected))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentToolLocation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentToolPresentedContent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentToolPresentedDiff))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentToolPresentedTerminal))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentContentAnnotations))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedText))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedImage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedAudio))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedResourceLink))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedResourceText))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedResourceBytes))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentPresentedEmbeddedResource))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentTextFileReadRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentTextFileWriteRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentTextFileWriteResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentEnvironmentVariable))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentTerminalCreateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentTerminalExit))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentTerminalOutput))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentToolPresentation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentHostRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentProviderRuntimePolicy))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentRuntimePolicyKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentClientToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentShellTool))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAccountUsageSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmSetupConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedTool))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentHostedToolCallStartedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentHostedToolCallProgressEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentHostedToolCallCompletedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentCitationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentCitationsSnapshotEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentCompactedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentImageOutputEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentResourceSelectionChangedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentToolPresentationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentContentObservationEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentContentObservationKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentContentObservationMode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmChatMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmTokenization))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmToken))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmEmbeddingRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmEmbeddingResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmEmbeddingUsage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentContext))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentContextEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmAgentContextStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.ConnectContinuationScopeIdentity))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        // Null until the LlmHostedMcpOutput property is first read. That property fills it once
        // and returns the stored instance on later reads. Nothing else in this file reads or
        // writes it.
        private JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput>? _LlmHostedMcpOutput;

        // Fetches the metadata for LlmHostedImageOutput from Options on first read and keeps it in
        // the property's field-keyword store. Later reads skip the lookup. The ??= is not atomic,
        // so concurrent first reads may each call GetTypeInfo, and the last assignment is the one
        // kept. GetTypeInfo returns the non-generic JsonTypeInfo, hence the cast to the typed
        // form. It throws NotSupportedException when no resolver on the options can supply
        // metadata for the type.
        public JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput> LlmHostedImageOutput => field ??= (JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput));

        // Binds by name to the instance method set_Data on LlmHostedImageOutput, so the Data
        // setter below can be called without reflection, whatever its visibility. The signature
        // must match the property exactly, ReadOnlyMemory<byte> here. A mismatch or a renamed
        // property throws MissingMethodException the first time the stub is called, not when the
        // class loads.
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Data")]
        private static extern void __set_LlmHostedImageOutput_Data(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput obj, global::System.ReadOnlyMemory<byte> value);

        // Same binding for the MediaType setter. The string parameter must match the property type
        // for the method to be found, and the stub is reached only through the MediaType setter
        // lambda below.
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_MediaType")]
        private static extern void __set_LlmHostedImageOutput_MediaType(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput obj, string value);

        // The first parameter is LlmHostedToolOutput rather than LlmHostedImageOutput, because
        // Resources belongs to that base type. This matches the DeclaringType recorded for
        // Resources below. The Resources setter lambda casts the object to the base type before
        // passing it here.
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Resources")]
        private static extern void __set_LlmHostedImageOutput_Resources(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor> value);

        // Builds the property descriptors the serializer uses to read and write
        // LlmHostedImageOutput: Data at index 0, MediaType at 1 and Resources at 2. No descriptor
        // sets an explicit order, so serialized output follows this array order. Each descriptor
        // is created against the options passed in, so it uses that instance's converters, naming
        // policy and nullability settings. Required and nullability flags are applied after each
        // descriptor is created, and they must be set before the metadata is used.
        private static JsonPropertyInfo[] LlmHostedImageOutputPropInit(JsonSerializerOptions options)
        {
            // One slot per described property. The indices filled below are 0, 1 and 2, so adding
            // a property means enlarging this array and filling the new slot.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            // Describes Data. With Converter null, the options' own converter for
            // ReadOnlyMemory<byte> is used, which writes the bytes as a Base64 string: the bytes
            // 1, 2, 3 become "AQID", and reading reverses it. The getter reads the property
            // directly, while the setter goes through the set_Data stub. With JsonPropertyName
            // null, the JSON name is PropertyName passed through the options' naming policy:
            // "Data" with no policy, "data" under camel case. AttributeProviderFactory runs
            // reflection only if something asks for this property's attributes.
            JsonPropertyInfoValues<global::System.ReadOnlyMemory<byte>> info120 = new ()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput),
                Converter = null,
                Getter = 
                    static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput)obj).Data,
                Setter = 
                    static (obj, value) => __set_LlmHostedImageOutput_Data((global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput).GetProperty("Data", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.ReadOnlyMemory<byte>), System.Array.Empty<global::System.Type>(), null),
            };
            // Turns the collected values into a live descriptor bound to these options. The
            // required flag is set on the result rather than in the values.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.ReadOnlyMemory<byte>>(options, info120);
            // Data is required: deserializing JSON that lacks it throws JsonException instead of
            // leaving an empty buffer. ReadOnlyMemory<byte> is a struct, so no null case applies
            // and no nullability flags are set.
            properties[0].IsRequired = true;

            // Describes MediaType with the same getter and stub-setter pattern as Data. It is a
            // reference type, so null handling is configured on the created descriptor below.
            JsonPropertyInfoValues<string> info122 = new ()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput),
                Converter = null,
                Getter = 
                    static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput)obj).MediaType,
                Setter = 
                    static (obj, value) => __set_LlmHostedImageOutput_MediaType((global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MediaType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedImageOutput).GetProperty("MediaType", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info122);
            // A JSON object without MediaType fails deserialization with JsonException, just as
            // one without Data does.
            properties[1].IsRequired = true;
            // Declares that the getter never yields null. When the options enable
            // RespectNullableAnnotations, serializing an instance whose MediaType is null throws
            // instead of writing a JSON null.
            properties[1].IsGetNullable = false;
            // On read, a JSON null for MediaType is rejected when RespectNullableAnnotations is
            // on. With that option off, the null reaches the setter unchanged.
            properties[1].IsSetNullable = false;

            // Describes Resources, which is declared on the base LlmHostedToolOutput. That is why
            // the getter, the setter and DeclaringType all use the base type. The property type is
            // nullable, so each list element is handled by the options' metadata for
            // InferenceResourceDescriptor. The null-forgiving value! only satisfies the stub's
            // non-nullable parameter. A JSON null still arrives at the setter as null.
            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>?> info126 = new ()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput),
                Converter = null,
                Getter = 
                    static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput)obj).Resources,
                Setter = 
                    static (obj, value) => __set_LlmHostedImageOutput_Resources((global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Resources",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput).GetProperty("Resources", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>), System.Array.Empty<global::System.Type>(), null),
            };
            // Unlike Data and MediaType, Resources gets no required or nullability flags. JSON may
            // therefore omit it or give null, and neither case raises an error.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>?>(options, info126);


            return properties;
        }

        // Describes the LlmHostedImageOutput constructor: Data at position 0 and MediaType at
        // position 1. During deserialization, System.Text.Json matches each parameter to the JSON
        // property with the same name, ignoring case, and passes the value at that position. The
        // positions must therefore follow the constructor's own parameter order. Resources is not
        // a parameter, so it is assigned through its setter once the object has been built.
        private static JsonParameterInfoValues[] LlmHostedImageOutputCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // With HasDefaultValue false, DefaultValue is not used. IsNullable false marks the
                // parameter as not accepting null, which is true of this struct type as well as of
                // the string parameter that follows.
                Name = "Data",
                ParameterType = typeof(global::System.ReadOnlyMemory<byte>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "MediaType",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };
        
        // The first read asks Options for the LlmHostedMcpOutput metadata and stores it in
        // _LlmHostedMcpOutput. Later reads return that stored instance. The same non-atomic ??=
        // caveat as the image output property applies.
        public JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput> LlmHostedMcpOutput => _LlmHostedMcpOutput ??= (JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput));

        // Produces the metadata for LlmHostedMcpOutput from the options it is given. If a
        // converter for this type is found at run time, that converter's metadata is returned.
        // Otherwise an object contract is built from constructor and property descriptions. Either
        // way, the result is marked with this context as its resolver before it is returned.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput> Create_LlmHostedMcpOutput(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this check finds a converter registered for LlmHostedMcpOutput, jsonTypeInfo is
            // already filled by the out parameter. The whole object contract below is then
            // skipped, so the constructor and property descriptions have no effect on that path.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput>(options, out JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless path: instances come only
                // from the three-argument constructor. args holds one value per constructor
                // parameter in position order. Each value is cast to JsonElement?, so a member
                // absent from the JSON arrives as null; JSON that supplies only the first member
                // yields (element, null, null). The property initializer uses the captured options
                // and ignores its own argument. SerializeHandler null leaves writing to the
                // metadata-driven converter. The empty PolymorphismOptions registers no derived
                // types.
                JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = 
                        static args => new global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput((global::System.Nullable<global::System.Text.Json.JsonElement>)args[0], (global::System.Nullable<global::System.Text.Json.JsonElement>)args[1], (global::System.Nullable<global::System.Text.Json.JsonElement>)args[2]),
                    PropertyMetadataInitializer = 
                        _ => LlmHostedMcpOutputPropInit(options),
                    ConstructorParameterMetadataInitializer = 
                        LlmHostedMcpOutputCtorParamInit,
                    ConstructorAttributeProviderFactory = 
                        static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), typeof(global::System.Nullable<global::System.Text.Json.JsonElement>) }, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new(),
                    TypeClassifierFactory = null,
                };

                // Creates the typed object metadata from the values above, bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Common.LLM.LlmHostedMcpOutput>(options, objectInfo);
                // Null defers number handling to whatever the options specify, rather than fixing
                // a per-type setting.
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs on both paths, so metadata taken from a converter found at run time is also
            // recorded as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        
        // Cached metadata for the base LlmHostedToolOutput type, the type whose Resources member
        // LlmHostedImageOutput inherits. It follows the same lazy, non-atomic caching as the other
        // accessors.
        public JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput> LlmHostedToolOutput => field ??= (JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput));

        
        // Cached metadata for InferenceResourceDescriptor, the element type of the Resources list,
        // fetched from Options on first read.
        public JsonTypeInfo<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor> InferenceResourceDescriptor => field ??= (JsonTypeInfo<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor));

        
        // Cached metadata for JsonElement, the value type inside each nullable constructor
        // argument of LlmHostedMcpOutput, fetched from Options on first read.
        public JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement => field ??= (JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement));
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS1591
