/*
 * Describes, for System.Text.Json, how the authentication configuration types of the ACP
 * connection are read and written. The base configuration is polymorphic: a "type" discriminator
 * picks one of three derived classes ("external", "agent", "terminal"), and the base has no data
 * members of its own. Each public property lazily resolves its type info through Options, and each
 * Create_ method builds that info. A Create_ method first defers to any runtime converter the
 * options supply, and otherwise builds the metadata from the initializer methods below it. Unknown
 * JSON members are rejected for each object type here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM;

internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Binds straight to the MethodId property's set accessor regardless of its accessibility, so
    /// the property metadata below can assign MethodId without reflection.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_MethodId")]
    private static extern void __set_LlmAcpAgentAuthentication_MethodId(LlmAcpAgentAuthentication obj, string value);

    /// <summary>
    /// Cache for the property below; null until first read.
    /// </summary>
    private JsonTypeInfo<LlmAcpAuthenticationConfiguration>? _LlmAcpAuthenticationConfiguration;
    public JsonTypeInfo<LlmAcpAuthenticationConfiguration> LlmAcpAuthenticationConfiguration
    {
        // The ??= is not locked, so two threads reading at once may each resolve the info; the
        // last assignment wins and later reads reuse the cached value.
        get => _LlmAcpAuthenticationConfiguration ??= (JsonTypeInfo<LlmAcpAuthenticationConfiguration>)Options.GetTypeInfo(typeof(LlmAcpAuthenticationConfiguration));
    }

    private JsonTypeInfo<LlmAcpAuthenticationConfiguration> Create_LlmAcpAuthenticationConfiguration(JsonSerializerOptions options)
    {
        // When the options carry a converter for this type, the helper supplies that info and
        // everything inside this block is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmAcpAuthenticationConfiguration>(options, out JsonTypeInfo<LlmAcpAuthenticationConfiguration> jsonTypeInfo))
        {
            // No ObjectCreator is given, so the abstract-looking base is never built directly;
            // input must name a derived type through the discriminator.
            JsonObjectInfoValues<LlmAcpAuthenticationConfiguration> objectInfo = new JsonObjectInfoValues<LlmAcpAuthenticationConfiguration>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmAcpAuthenticationConfigurationPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions
                {
                    IgnoreUnrecognizedTypeDiscriminators = false,
                    TypeDiscriminatorPropertyName = "type",
                    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
                    DerivedTypes = { new JsonDerivedType(typeof(LlmAcpExternalAuthentication), "external"), new JsonDerivedType(typeof(LlmAcpAgentAuthentication), "agent"), new JsonDerivedType(typeof(LlmAcpTerminalAuthentication), "terminal") },
                },
                TypeClassifierFactory = null,
            };

            // With IgnoreUnrecognizedTypeDiscriminators false, an unknown "type" value fails
            // deserialization, and FailSerialization makes writing an unlisted subtype throw.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
            // Disallow turns any JSON property without a matching member into a JsonException
            // instead of silently dropping it.
            jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        }

        // Set on both paths so the info records this context as its source, including info that
        // came from a runtime converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns no properties; all payload fields live on the derived types.
    /// </summary>
    private static JsonPropertyInfo[] LlmAcpAuthenticationConfigurationPropInit(JsonSerializerOptions options)
    {
        return new JsonPropertyInfo[]
        {
        };
    }

    /// <summary>
    /// Cache for the flow enum info, filled on first read like the others.
    /// </summary>
    private JsonTypeInfo<LlmAcpAuthenticationFlow>? _LlmAcpAuthenticationFlow;
    public JsonTypeInfo<LlmAcpAuthenticationFlow> LlmAcpAuthenticationFlow
    {
        get => _LlmAcpAuthenticationFlow ??= (JsonTypeInfo<LlmAcpAuthenticationFlow>)Options.GetTypeInfo(typeof(LlmAcpAuthenticationFlow));
    }

    private JsonTypeInfo<LlmAcpAuthenticationFlow> Create_LlmAcpAuthenticationFlow(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmAcpAuthenticationFlow>(options, out JsonTypeInfo<LlmAcpAuthenticationFlow> jsonTypeInfo))
        {
            // Enum values go through the library's enum converter for these options, so whether
            // they appear as numbers or names follows the options' enum handling.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<LlmAcpAuthenticationFlow>(options, JsonMetadataServices.GetEnumConverter<LlmAcpAuthenticationFlow>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cache for the authentication method info.
    /// </summary>
    private JsonTypeInfo<LlmAcpAuthenticationMethod>? _LlmAcpAuthenticationMethod;
    public JsonTypeInfo<LlmAcpAuthenticationMethod> LlmAcpAuthenticationMethod
    {
        get => _LlmAcpAuthenticationMethod ??= (JsonTypeInfo<LlmAcpAuthenticationMethod>)Options.GetTypeInfo(typeof(LlmAcpAuthenticationMethod));
    }

    private JsonTypeInfo<LlmAcpAuthenticationMethod> Create_LlmAcpAuthenticationMethod(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmAcpAuthenticationMethod>(options, out JsonTypeInfo<LlmAcpAuthenticationMethod> jsonTypeInfo))
        {
            // The creator builds the object with its parameterless constructor, then copies
            // constructor-bound arguments into members: args[0] becomes Id and args[1] becomes
            // Name.
            JsonObjectInfoValues<LlmAcpAuthenticationMethod> objectInfo = new JsonObjectInfoValues<LlmAcpAuthenticationMethod>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new LlmAcpAuthenticationMethod
                {
                    Id = ((string)args[0]!),
                    Name = ((string)args[1]!),
                },
                PropertyMetadataInitializer = _ => LlmAcpAuthenticationMethodPropInit(options),
                ConstructorParameterMetadataInitializer = LlmAcpAuthenticationMethodCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(LlmAcpAuthenticationMethod).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
            // Extra members in a method entry cause a JsonException.
            jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The agent variant has no public property here; it is reached through the "agent"
    /// discriminator on the base.
    /// </summary>
    private JsonTypeInfo<LlmAcpAgentAuthentication> Create_LlmAcpAgentAuthentication(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmAcpAgentAuthentication>(options, out JsonTypeInfo<LlmAcpAgentAuthentication> jsonTypeInfo))
        {
            // Deserialization goes through the one-string constructor; the bound MethodId value
            // arrives as args[0].
            JsonObjectInfoValues<LlmAcpAgentAuthentication> objectInfo = new JsonObjectInfoValues<LlmAcpAgentAuthentication>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new LlmAcpAgentAuthentication(((string)args[0]!)),
                PropertyMetadataInitializer = _ => LlmAcpAgentAuthenticationPropInit(options),
                ConstructorParameterMetadataInitializer = LlmAcpAgentAuthenticationCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(LlmAcpAgentAuthentication).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null),
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
            // Any member other than MethodId (and the discriminator handled by the base) fails
            // deserialization.
            jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the single MethodId property. Its getter reads it directly, and its setter uses
    /// the accessor bound at the top of the class.
    /// </summary>
    private static JsonPropertyInfo[] LlmAcpAgentAuthenticationPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(LlmAcpAgentAuthentication),
            Converter = null,
            Getter = static obj => ((LlmAcpAgentAuthentication)obj).MethodId,
            Setter = static (obj, value) => __set_LlmAcpAgentAuthentication_MethodId((LlmAcpAgentAuthentication)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MethodId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(LlmAcpAgentAuthentication).GetProperty("MethodId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null),
        });
        // Required: JSON without MethodId throws rather than leaving it unset.
        properties[0].IsRequired = true;
        // Both sides are marked non-nullable, which the serializer enforces when the options
        // respect nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        return properties;
    }

    /// <summary>
    /// The parameter name matches the property name, so a JSON MethodId binds to constructor
    /// position 0. For example, {"type":"agent","MethodId":"m1"} under the default naming yields
    /// new LlmAcpAgentAuthentication("m1").
    /// </summary>
    private static JsonParameterInfoValues[] LlmAcpAgentAuthenticationCtorParamInit() => new JsonParameterInfoValues[] { new JsonParameterInfoValues
    {
        // IsNullable false with no default means the argument cannot be omitted or null without
        // failing, consistent with the property being required.
        Name = "MethodId",
        ParameterType = typeof(string),
        Position = 0,
        HasDefaultValue = false,
        DefaultValue = null,
        IsNullable = false,
    } };

}
