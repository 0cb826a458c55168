/*
 * Provides System.Text.Json metadata and direct-write handlers for the ACP connection settings:
 * LlmAcpConfiguration, its polymorphic authentication block and the agent, external and terminal
 * authentication variants. Each public JsonTypeInfo property fetches its metadata from Options
 * once and caches it in a backing field. The Create_ factories build object metadata from creator
 * delegates, property tables and constructor-parameter tables. When reading, a LlmAcpConfiguration
 * is built from its three required members, and ToolRelay and ProtocolVersion are then set through
 * their setters. When writing, the handlers emit members in a fixed order and hand Authentication
 * to its type metadata, so the "type" discriminator takes part.
 */
using Taldenix.Inference.Connect.LLM;
using System.ComponentModel;

namespace Taldenix.Agent.Host.Core.Connections;

internal sealed partial class ConnectionJson
    : global::System.Text.Json.Serialization.JsonSerializerContext,
        global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    
    /// <summary>
    /// Writes an agent authentication as an object holding only MethodId, for example
    /// {"MethodId":"x"}. The property name comes from the shared PropName_MethodId field. A null
    /// value becomes a JSON null.
    /// </summary>
    private void LlmAcpAgentAuthenticationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmAcpAgentAuthentication? value)
    {
        // Nested members can be null, so a null is written as a JSON literal rather than
        // dereferenced.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_MethodId, value.MethodId);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the single constructor parameter used to read an agent authentication. The JSON
    /// property is matched to the parameter by the name MethodId. It occupies position 0 of the
    /// argument array, and no default value is recorded for it.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAcpAgentAuthenticationCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "MethodId",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
    };

    
    /// <summary>
    /// The first read casts the result of Options.GetTypeInfo and stores it with ??=. Later reads
    /// return the stored instance without another lookup.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration> LlmAcpAuthenticationConfiguration { get => _LlmAcpAuthenticationConfiguration ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration)); }

    /// <summary>
    /// Builds metadata for the abstract-style authentication base that the discriminator dispatches
    /// on.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration> Create_LlmAcpAuthenticationConfiguration(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options register a converter for this type at runtime, that converter's metadata
        // is used, and none of the polymorphic setup below applies.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration>
            {
                // No creator of either kind is set, so the base cannot be instantiated itself.
                // Reading must resolve a derived type from the "type" discriminator.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmAcpAuthenticationConfigurationPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
                {
                    // An unknown discriminator value fails deserialization instead of being
                    // ignored. Serializing a runtime subtype that is not in DerivedTypes fails
                    // too. For example, {"type":"agent","MethodId":"m"} reads as
                    // LlmAcpAgentAuthentication, while {"type":"other"} throws.
                    IgnoreUnrecognizedTypeDiscriminators = false,
                    TypeDiscriminatorPropertyName = "type",
                    UnknownDerivedTypeHandling = global::System.Text.Json.Serialization.JsonUnknownDerivedTypeHandling.FailSerialization,
                    DerivedTypes =
                    {
                        new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication), "external"),
                        new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAgentAuthentication), "agent"),
                        new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication), "terminal"),
                    },
                },
                TypeClassifierFactory = null,
            };

            // SerializeHandler is left null above, so writing goes through the metadata path,
            // which is where the discriminator gets written.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration>(options, objectInfo);
            // A null NumberHandling defers to the options. Disallow makes any JSON property not
            // mapped to a member fail deserialization.
            jsonTypeInfo.NumberHandling = null;
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        // Records this context as the source of the metadata, whether it was built here or taken
        // from a runtime converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// The base declares no serializable members. Any members come from the derived type chosen by
    /// the discriminator.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAcpAuthenticationConfigurationPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[0];
        return properties;
    }
    
    /// <summary>
    /// Same pattern as the other accessors: the metadata is fetched once from Options, then cached.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration> LlmAcpConfiguration { get => _LlmAcpConfiguration ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)); }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration> Create_LlmAcpConfiguration(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration>
            {
                // The creator runs the parameterless constructor with an object initializer.
                // args[0], args[1] and args[2] are cast in the order given by
                // LlmAcpConfigurationCtorParamInit, so the positions there must match these
                // indices. ToolRelay and ProtocolVersion are not in the array and are assigned
                // afterwards through their setters.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration() { Profile = (global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)args[0], State = (global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration)args[1], Authentication = (global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration)args[2] },
                PropertyMetadataInitializer = _ => LlmAcpConfigurationPropInit(options),
                ConstructorParameterMetadataInitializer = LlmAcpConfigurationCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = LlmAcpConfigurationSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Builds the five member descriptors. Slots 0 to 4 follow the same order as the serialize
    /// handler writes them.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAcpConfigurationPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj).Profile,
            Setter = static (obj, value) => __set_LlmAcpConfiguration_Profile((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Profile",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration).GetProperty("Profile", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>(options, info0);
        // A missing Profile fails deserialization. The two nullability flags make the serializer
        // reject null for it when the options respect nullable annotations.
        properties[0].IsRequired = true;
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj).State,
            Setter = static (obj, value) => __set_LlmAcpConfiguration_State((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "State",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration).GetProperty("State", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration>(options, info1);
        // State follows the same rules as Profile: it must be present and cannot be null.
        properties[1].IsRequired = true;
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj).Authentication,
            Setter = static (obj, value) => __set_LlmAcpConfiguration_Authentication((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Authentication",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration).GetProperty("Authentication", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration>(options, info2);
        // Authentication is required as well. Its value is read through the polymorphic metadata,
        // so it also needs a valid "type".
        properties[2].IsRequired = true;
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAcpToolRelayConfiguration>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj).ToolRelay,
            Setter = static (obj, value) => __set_LlmAcpConfiguration_ToolRelay((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ToolRelay",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration).GetProperty("ToolRelay", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpToolRelayConfiguration), global::System.Array.Empty<global::System.Type>(), null),
        };

        // ToolRelay gets no required or nullability flags. If it is absent from the JSON, its
        // setter is never called and the member keeps whatever the constructor left.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpToolRelayConfiguration>(options, info3);
        // ProtocolVersion is an unsigned 32-bit value. With no per-property number handling, it
        // must be a JSON number in the range 0 to 4294967295 unless the options allow otherwise. A
        // value such as -1 fails.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj).ProtocolVersion,
            Setter = static (obj, value) => __set_LlmAcpConfiguration_ProtocolVersion((global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ProtocolVersion",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration).GetProperty("ProtocolVersion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(uint), global::System.Array.Empty<global::System.Type>(), null),
        };

        // ProtocolVersion is optional. If it is missing, the value from construction stays in
        // place.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info4);
        return properties;
    }

    /// <summary>
    /// Writes all five members in a fixed order: Profile, State, Authentication, ToolRelay,
    /// ProtocolVersion. A null configuration becomes a JSON null.
    /// </summary>
    private void LlmAcpConfigurationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_Profile);
        // Profile is written by calling its handler directly rather than looking up metadata.
        LlmAgentRuntimeProfileSerializeHandler(writer, value.Profile);
        writer.WritePropertyName(PropName_State);
        // State and Authentication go through JsonSerializer with their cached type metadata. For
        // Authentication, this is what adds the "type" discriminator for the runtime subtype, and
        // it fails for a subtype that is not registered.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.State, LlmAgentRuntimeStateConfiguration);
        writer.WritePropertyName(PropName_Authentication);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Authentication, LlmAcpAuthenticationConfiguration);
        writer.WritePropertyName(PropName_ToolRelay);
        // ToolRelay is always written, even when the member is null. The receiving handler decides
        // how that value appears.
        LlmAcpToolRelayConfigurationSerializeHandler(writer, value.ToolRelay);
        // The uint is written as a plain JSON number, for example "ProtocolVersion":1.
        writer.WriteNumber(PropName_ProtocolVersion, value.ProtocolVersion);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lists the three values the creator consumes. IsMemberInitializer marks them as members set
    /// by the object initializer, not true constructor arguments. Because they are flagged
    /// non-nullable, a JSON null for any of them is rejected when nullable annotations are
    /// respected.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAcpConfigurationCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Profile",
            ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "State",
            ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Authentication",
            ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };
    
    /// <summary>
    /// Caches the metadata for the external variant after the first lookup.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication> LlmAcpExternalAuthentication { get => _LlmAcpExternalAuthentication ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication)); }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication> Create_LlmAcpExternalAuthentication(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication>
            {
                // The external variant is built with its parameterless constructor and has no
                // members. Apart from any discriminator, only an empty object is valid for it,
                // because unmapped properties are disallowed below.
                ObjectCreator = static () => new global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmAcpExternalAuthenticationPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = LlmAcpExternalAuthenticationSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// An empty table: the external variant carries no data of its own.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAcpExternalAuthenticationPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[0];
        return properties;
    }

    /// <summary>
    /// Writes the external variant as an empty object, {}, or as null when the value is null.
    /// </summary>
    private void LlmAcpExternalAuthenticationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteEndObject();
    }
    /// <summary>
    /// Caches the terminal variant's metadata on first access, in the same way as the other
    /// accessors.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication> LlmAcpTerminalAuthentication { get => _LlmAcpTerminalAuthentication ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication)); }
}
