/*
 * Describes to System.Text.Json how to read and write two tool-output types, LlmToolOutput and
 * LlmToolOutputBinary, as part of the ConnectLlmJsonContext serializer context.
 * LlmToolOutputPropInit builds the property table for LlmToolOutput, and its setters reach the
 * type's own set_ methods through the three UnsafeAccessor externs declared below it. For
 * LlmToolOutputBinary, the public property caches whatever metadata the context's options hand
 * back. Create_LlmToolOutputBinary is the factory for that metadata: it gives way to a converter
 * registered at run time, or else describes the object through its four-argument constructor. Both
 * paths tag the result with this context as the resolver that made it.
 */
#pragma warning disable

namespace Taldenix.Inference.Connect.LLM
{
    using global::Taldenix.Inference.Common.LLM;
    using global::Taldenix.Inference.Connect.LLM.Internal;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    
    // The attributes here apply to the whole partial context. Each JsonSerializable entry adds a
    // root type the context can resolve by itself, and the Converters list is attached to every
    // options instance the context creates. Metadata mode means no fast-path writer is emitted.
    // Reading and writing therefore always go through property and constructor metadata such as
    // the tables built below.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata, Converters = new global::System.Type[] {
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginTerminalRequest>),
    typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>),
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
        // Builds three JsonPropertyInfo entries, in declaration order, for LlmToolOutput: Parts,
        // StructuredContent and IsError. The options passed in are the ones the owning type info
        // is being created for, so every converter lookup and naming rule comes from them. Each
        // call returns a new array, and the caller owns it.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmToolOutputPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length has to match the number of entries filled below. Index 0 is Parts,
            // 1 is StructuredContent and 2 is IsError, and any slot left empty would give a null
            // property to the metadata services.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
    
            // JsonPropertyName is null for all three properties, so the JSON name comes from
            // PropertyName passed through the options' naming policy, if one is set. For example,
            // a camel-case policy maps "Parts" to "parts", and with no policy the name stays
            // "Parts".
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmToolOutputPart>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutput),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Common.LLM.LlmToolOutput)obj).Parts,
                Setter = static (obj, value) => __set_LlmToolOutput_Parts((global::Taldenix.Inference.Common.LLM.LlmToolOutput)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Parts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutput).GetProperty("Parts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmToolOutputPart>), global::System.Array.Empty<global::System.Type>(), null)
            };
            // CreatePropertyInfo joins these values with the options to give the finished
            // property. After this point the nullability flags can still be set on the returned
            // object.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmToolOutputPart>>(options, info0);
            // Marks Parts as never null on write. When the options turn on
            // RespectNullableAnnotations, writing an LlmToolOutput whose Parts is null throws
            // instead of emitting null.
            properties[0].IsGetNullable = false;
            // The same rule applies on read: with RespectNullableAnnotations on, a JSON null for
            // Parts is rejected rather than stored. With the option off, both flags have no
            // effect.
            properties[0].IsSetNullable = false;
            // StructuredContent is a Nullable<JsonElement>. An absent value is written as null,
            // and a JSON null reads back as no value. Any other JSON token is kept as a
            // JsonElement and is not mapped to a typed model.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Text.Json.JsonElement>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutput),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Common.LLM.LlmToolOutput)obj).StructuredContent,
                Setter = static (obj, value) => __set_LlmToolOutput_StructuredContent((global::Taldenix.Inference.Common.LLM.LlmToolOutput)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StructuredContent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutput).GetProperty("StructuredContent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), null)
            };
            // This entry gets no nullability flags, unlike Parts, so null stays allowed in both
            // directions even when the options respect nullable annotations.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Text.Json.JsonElement>>(options, info1);
            // IsError is a plain bool, so NumberHandling and nullability do not matter for it. A
            // missing IsError in the JSON leaves whatever value the object already held after
            // construction.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutput),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Common.LLM.LlmToolOutput)obj).IsError,
                Setter = static (obj, value) => __set_LlmToolOutput_IsError((global::Taldenix.Inference.Common.LLM.LlmToolOutput)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsError",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutput).GetProperty("IsError", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            // This is the last slot. With all three indices filled, the returned array is
            // complete.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            // The caller, normally an object-info PropertyMetadataInitializer, treats this array
            // as the full property list for LlmToolOutput. Any property not listed here is neither
            // read nor written.
            return properties;
        }
    
        // The runtime binds this extern to the instance method set_Parts on the type of the first
        // parameter, LlmToolOutput, and calls it directly without reflection or a visibility
        // check. If that method is missing or its signature differs, the call fails with
        // MissingMethodException when it is first used, not when the program is compiled.
        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Parts")]
        extern static void __set_LlmToolOutput_Parts(global::Taldenix.Inference.Common.LLM.LlmToolOutput obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmToolOutputPart> value);
    
        // This binds to set_StructuredContent with a Nullable<JsonElement> argument. The parameter
        // type must match the property's type exactly, or the binding fails at run time.
        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_StructuredContent")]
        extern static void __set_LlmToolOutput_StructuredContent(global::Taldenix.Inference.Common.LLM.LlmToolOutput obj, global::System.Nullable<global::System.Text.Json.JsonElement> value);
    
        // This binds to set_IsError, taking a bool. Like the other two accessors, it is used only
        // by the setter delegates in LlmToolOutputPropInit.
        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_IsError")]
        extern static void __set_LlmToolOutput_IsError(global::Taldenix.Inference.Common.LLM.LlmToolOutput obj, bool value);
    
        // This is the typed entry point for LlmToolOutputBinary metadata, for example for use with
        // JsonSerializer.Serialize(value, context.LlmToolOutputBinary).
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary> LlmToolOutputBinary
        {
            // On first read the field is null, so Options.GetTypeInfo resolves the metadata and
            // the cast result is stored. Later reads return the stored object. Two threads reading
            // at once can both resolve it, and the last assignment is the one kept. The cast
            // throws if the options return metadata for a different type.
            get => _LlmToolOutputBinary ?? (_LlmToolOutputBinary = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary)));
        }
        // This is the backing cache for the property above. It stays null until the first access
        // and is never reset.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary> _LlmToolOutputBinary;
    
        // Builds the JsonTypeInfo for LlmToolOutputBinary against the given options. The result
        // depends on those options, because a converter they carry takes priority over the object
        // description built here.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary> Create_LlmToolOutputBinary(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options hold a converter for LlmToolOutputBinary added at run time, the
            // helper returns metadata wrapping that converter. The whole object description is
            // then skipped, including the constructor, properties and number handling.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary> jsonTypeInfo))
            {
                // This is only reached when no run-time converter applies. The values describe how
                // to construct and fill an LlmToolOutputBinary from JSON properties.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary>
                {
                    // ObjectCreator is null because the type is built only through its
                    // parameterized constructor. The args array is filled in constructor-parameter
                    // order: args[0] is the LlmBinaryKind, args[1] a string, args[2] the
                    // ReadOnlyMemory<byte> data and args[3] a second string. Each cast relies on
                    // that order, so LlmToolOutputBinaryCtorParamInit must list the parameters in
                    // exactly this order. The ConstructorAttributeProviderFactory looks up the
                    // constructor with these four parameter types, in this order.
                    // PropertyMetadataInitializer passes the options captured from this method
                    // rather than its own argument. SerializeHandler is null, so writing uses
                    // property metadata. The empty JsonPolymorphismOptions declares no derived
                    // types, so values are handled as this type alone.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary((global::Taldenix.Inference.Common.LLM.LlmBinaryKind)args[0], (string)args[1], (global::System.ReadOnlyMemory<byte>)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => LlmToolOutputBinaryPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmToolOutputBinaryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[] { typeof(global::Taldenix.Inference.Common.LLM.LlmBinaryKind), typeof(string), typeof(global::System.ReadOnlyMemory<byte>), typeof(string) }, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
    
                // CreateObjectInfo joins the constructor, property and constructor-parameter
                // initializers with the options. The initializers run later, when the type info is
                // configured, not at this call.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputBinary>(options, objectInfo);
                // Type-level number handling is left at default, so how numbers are read and
                // written follows the options' NumberHandling setting.
                jsonTypeInfo.NumberHandling = default;
            }
            // Runs on both branches and records this context as the resolver that produced the
            // metadata, including when the run-time converter path was taken.
            jsonTypeInfo.OriginatingResolver = this;
            // The result is not cached here. Caching happens in the options' type-info cache and
            // in the _LlmToolOutputBinary field when the request comes through the public
            // property.
            return jsonTypeInfo;
        }
    }
}
