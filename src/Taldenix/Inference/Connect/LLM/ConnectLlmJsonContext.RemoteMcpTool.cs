/*
 * Describes to System.Text.Json how to read and write LlmRemoteMcpTool objects, inside a
 * serializer context whose options select metadata-only mode and register a set of converters for
 * every type the context serves. LlmRemoteMcpToolPropInit takes the active JsonSerializerOptions
 * and returns eight property descriptors, one per CLR property. Each descriptor is built from a
 * JsonPropertyInfoValues record and turned into a JsonPropertyInfo by
 * JsonMetadataServices.CreatePropertyInfo. Values are read through static getter lambdas that cast
 * the boxed object, and written through per-property __set_ helpers. ServerUrl and ServerLabel are
 * then marked required and non-null, and Kind is excluded from JSON altogether.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.Shared;

#nullable enable

namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>
    /// Provides functionality to serialize and deserialize objects using the System.Text.Json library with improved performance (Native AOT compatible).
    /// </summary>
#pragma warning disable CS0618, CS0612, SYSLIB0020
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = new Type[] { typeof(LlmAgentContextJsonConverter), typeof(CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>), typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginServices>), typeof(CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>), typeof(CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>), typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>), typeof(CallerAuthorityConverter<ILlmAuthPrompt>) })]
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
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
// Builds the property list for LlmRemoteMcpTool against the given options. The options are passed
// into every CreatePropertyInfo call, so converters and naming policy resolve per options
// instance. Nothing is cached here, so each call allocates a fresh array and fresh descriptors.
private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmRemoteMcpToolPropInit(global::System.Text.Json.JsonSerializerOptions options)
{
    // The size 8 must match the number of slots filled below. An unfilled slot would stay null in
    // the returned array, and writing a ninth index would throw IndexOutOfRangeException.
    var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

    // ServerDescription is a plain string with no attribute-driven overrides. Converter and
    // JsonPropertyName are null, so the string converter comes from the options and the JSON name
    // follows the options' naming policy. For example, with a camelCase policy it is written as
    // serverDescription.
    var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
    {
        // These flags describe the CLR member so the serializer treats it as a public, non-virtual
        // instance property rather than a field.
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool),
        Converter = null,
        Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj).ServerDescription,
        Setter = static (obj, value) => __set_LlmRemoteMcpTool_ServerDescription((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj, value),
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "ServerDescription",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool).GetProperty("ServerDescription", 
global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
typeof(global::System.String),
global::System.Array.Empty<global::System.Type>(),
null),
    };
    // Unlike ServerUrl and ServerLabel, ServerDescription gets no IsRequired flag, so JSON without
    // it still deserializes without error.
    properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
    // Authorization is typed as the IProviderAuthorization interface. Because Converter is null,
    // the converter is whatever the options supply for that interface type, so the JSON shape of
    // this member depends entirely on those options.
    var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.IProviderAuthorization>
    {
        // AttributeProviderFactory is a lambda, so the reflection lookup of the PropertyInfo runs
        // only when attributes are requested, not during this method. The lookup covers public or
        // non-public instance members with the exact return type and no index parameters.
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool),
        Converter = null,
        Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj).Authorization,
        Setter = static (obj, value) => __set_LlmRemoteMcpTool_Authorization((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj, value),
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Authorization",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool).GetProperty("Authorization", 
global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
typeof(global::Taldenix.Inference.Common.IProviderAuthorization),
global::System.Array.Empty<global::System.Type>(),
null),
    };
    // No IsRequired or nullability flags follow this entry, so nothing here stops Authorization
    // from being absent or null in JSON.
    properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Common.IProviderAuthorization>(options, info1);
    // DeferLoading is a bool, so a JSON null for it cannot bind and fails on read. A missing
    // member leaves the value the object already had.
    var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool),
        Converter = null,
        Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj).DeferLoading,
        Setter = static (obj, value) => __set_LlmRemoteMcpTool_DeferLoading((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj, value),
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "DeferLoading",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool).GetProperty("DeferLoading", 
global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
typeof(bool),
global::System.Array.Empty<global::System.Type>(),
null),
    };
    // Index 2 holds DeferLoading. The indices run from 0 to 7 with no gaps.
    properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info2);
    // ServerUrl is one of the two strings the type cannot be read without; see the flags set right
    // after its CreatePropertyInfo call.
    var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
    {
        // The return type passed to GetProperty in the factory below must match the declared
        // property type exactly. If it does not, GetProperty finds no match and returns null, so
        // attribute lookup silently sees nothing.
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool),
        Converter = null,
        Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj).ServerUrl,
        Setter = static (obj, value) => __set_LlmRemoteMcpTool_ServerUrl((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj, value),
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "ServerUrl",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool).GetProperty("ServerUrl", 
global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
typeof(global::System.String),
global::System.Array.Empty<global::System.Type>(),
null),
    };
    // The required and nullability flags are set on the finished JsonPropertyInfo rather than on
    // the values record. They must be set before the type's metadata becomes read-only on first
    // use, because after that, changing them throws InvalidOperationException.
    properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
    // IsRequired makes deserialization throw JsonException when the JSON object has no ServerUrl
    // member. For example, {"ServerLabel":"x"} fails instead of leaving ServerUrl unset.
    properties[3].IsRequired = true;
    // When the options respect nullable annotations, writing an object whose ServerUrl is null
    // throws instead of emitting null.
    properties[3].IsGetNullable = false;
    // Under the same options setting, a JSON null for ServerUrl is rejected on read. Without that
    // setting, this flag and the one above have no effect.
    properties[3].IsSetNullable = false;
    // ServerLabel mirrors ServerUrl: a string that is filled in, then made required and non-null.
    var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
    {
        // Getter and Setter both cast obj to LlmRemoteMcpTool. The casts rely on this descriptor
        // only ever being used with instances of that type; any other object would throw
        // InvalidCastException.
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool),
        Converter = null,
        Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj).ServerLabel,
        Setter = static (obj, value) => __set_LlmRemoteMcpTool_ServerLabel((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj, value),
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "ServerLabel",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool).GetProperty("ServerLabel", 
global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
typeof(global::System.String),
global::System.Array.Empty<global::System.Type>(),
null),
    };
    // This gets the same required and non-null treatment as ServerUrl, so a payload must carry
    // both keys, and missing either one throws JsonException.
    properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);
    properties[4].IsRequired = true;
    properties[4].IsGetNullable = false;
    properties[4].IsSetNullable = false;
    // AllowedTools is annotated as nullable. Unlike the two strings above, it is neither required
    // nor given non-null flags, so it may be omitted or null.
    var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>?>
    {
        // Because the property is typed as a read-only interface, reading it produces a
        // List<string> built by System.Text.Json. The Setter then hands that list to the __set_
        // helper.
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool),
        Converter = null,
        Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj).AllowedTools,
        Setter = static (obj, value) => __set_LlmRemoteMcpTool_AllowedTools((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj, value),
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "AllowedTools",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool).GetProperty("AllowedTools", 
global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>),
global::System.Array.Empty<global::System.Type>(),
null),
    };
    // The generic argument keeps the nullable annotation, but at runtime it is the same
    // IReadOnlyList<string> type used in the reflection lookup.
    properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>?>(options, info5);
    // Headers is a string-to-string map, so its JSON form is an object whose member names become
    // keys. For example, {"X-Trace":"1"} reads as one entry with key X-Trace and value 1.
    var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>>
    {
        // Because the property is typed as a read-only dictionary interface, reading it builds a
        // Dictionary<string, string> that the Setter then passes on.
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool),
        Converter = null,
        Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj).Headers,
        Setter = static (obj, value) => __set_LlmRemoteMcpTool_Headers((global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool)obj, value),
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Headers",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool).GetProperty("Headers", 
global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
typeof(global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>),
global::System.Array.Empty<global::System.Type>(),
null),
    };
    // There is no IsRequired here either, so a payload without Headers leaves the property as it
    // was when the object was constructed.
    properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>>(options, info6);
    // Kind is the only entry with IgnoreCondition set to Always, so it is never written or read.
    // Its Getter and Setter are null because neither would ever be called.
    var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.LLM.LlmHostedToolKind>
    {
        // IsVirtual is true here, unlike the other seven entries. Kind still needs a descriptor so
        // that the property is known to the serializer and explicitly skipped.
        IsProperty = true,
        IsPublic = true,
        IsVirtual = true,
        DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool),
        Converter = null,
        Getter = null,
        Setter = null,
        IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Kind",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmRemoteMcpTool).GetProperty("Kind", 
global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolKind),
global::System.Array.Empty<global::System.Type>(),
null),
    };
    // Although it is ignored, Kind still occupies slot 7, which is why the array holds eight
    // entries rather than seven.
    properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Common.LLM.LlmHostedToolKind>(options, info7);

    // The caller receives the filled array. The required and nullability flags set above take
    // effect once this array becomes the type's property list.
    return properties;
}
    }
}
