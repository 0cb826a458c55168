/*
 * Supplies System.Text.Json metadata for part of the StoredConnection graph: an LLM agent runtime
 * profile, a runtime-state base type that is only read and written through two discriminated
 * subtypes, three enums written as names, and an Azure configuration object. Each type has a
 * cached public property that fetches its metadata through Options.GetTypeInfo, and a Create_
 * method that builds that metadata for the options it is given. Every Create_ method first defers
 * to a custom converter supplied at runtime, and only otherwise builds object or value metadata.
 * All the object types built here reject unknown JSON members. Output from this context is
 * indented, uses "\n" line breaks and writes enums as names.
 */
#nullable disable annotations

namespace Taldenix.Agent.Host.Core.Connections;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, NewLine = "\n", UseStringEnumConverter = true)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Agent.Host.Core.Connections.StoredConnection))]
internal sealed partial class ConnectionJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Constructor parameter table for the isolated runtime state. RootDirectory is at position 0
    /// with no default and is non-nullable. ActivatedDirectory is at position 1, is nullable and
    /// defaults to null, so JSON that leaves it out still binds and passes null. The Position
    /// values are indexes into the argument array the deserializer fills, so they must match the
    /// constructor's parameter order.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentIsolatedRuntimeStateCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "RootDirectory",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "ActivatedDirectory",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };
    /// <summary>
    /// Lazily caches the profile metadata. The first read asks Options for it and stores the result
    /// in the backing field, and every later read returns the stored instance. The cast assumes
    /// Options resolves this type to a JsonTypeInfo of exactly this generic type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile> LlmAgentRuntimeProfile
    {
        get => _LlmAgentRuntimeProfile ?? (_LlmAgentRuntimeProfile = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)));
    }

    /// <summary>
    /// Builds the metadata for LlmAgentRuntimeProfile. It wires the creator, the property table,
    /// the constructor-parameter table and the fast serialize handler into one object description.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile> Create_LlmAgentRuntimeProfile(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for this type registered on the options takes precedence. In that case the
        // object description below is skipped, and only the resolver stamp at the end is applied.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>
            {
                // No parameterless creator is supplied, so instances are only built through the
                // parameterized path. Id and DeclaredRuntimeVersion come in through an object
                // initializer from args[0] and args[1], and the other three properties are
                // assigned through their setters afterwards.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile() { Id = (string)args[0], DeclaredRuntimeVersion = (string)args[1] },
                PropertyMetadataInitializer = _ => LlmAgentRuntimeProfilePropInit(options),
                ConstructorParameterMetadataInitializer = LlmAgentRuntimeProfileCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = LlmAgentRuntimeProfileSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            // Turns the value bag into live metadata. The property and constructor-parameter
            // callbacks are only invoked when the metadata is first used.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
            // JSON carrying any property name other than the five listed makes deserialization
            // throw instead of silently dropping the extra member.
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        // Stamped on both paths, including the custom-converter one, so the returned metadata
        // reports this context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the five profile properties in order: Id, DeclaredRuntimeVersion,
    /// DeclaredAdapterVersion, Arguments, EnvironmentAllowlist. The array is sized exactly to five,
    /// so adding a property means changing both the size and the indexes.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentRuntimeProfilePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var props = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile),
            Converter = null
            ,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj).Id,
            Setter = static (obj, value) => __set_LlmAgentRuntimeProfile_Id((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // Each Setter goes through a __set_ accessor helper rather than plain assignment. The
        // value! only suppresses the nullability warning and does not check for null.
        props[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Required, so a JSON object without "Id" fails to deserialize. The same rule applies to
        // DeclaredRuntimeVersion below.
        props[0].IsRequired = true;
        // Marks Id non-nullable on read and write. This flag only causes a null to be rejected
        // when the options enable nullable-annotation checking.
        props[0].IsGetNullable = false;
        props[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile),
            Converter = null
            ,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj).DeclaredRuntimeVersion,
            Setter = static (obj, value) => __set_LlmAgentRuntimeProfile_DeclaredRuntimeVersion((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "DeclaredRuntimeVersion",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile).GetProperty("DeclaredRuntimeVersion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        props[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        // DeclaredRuntimeVersion is required and non-nullable like Id, matching its role as the
        // second initializer argument.
        props[1].IsRequired = true;
        props[1].IsGetNullable = false;
        props[1].IsSetNullable = false;

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile),
            Converter = null
            ,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj).DeclaredAdapterVersion,
            Setter = static (obj, value) => __set_LlmAgentRuntimeProfile_DeclaredAdapterVersion((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "DeclaredAdapterVersion",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile).GetProperty("DeclaredAdapterVersion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // DeclaredAdapterVersion has no required flag and no nullability flags. A missing member
        // is accepted, and a JSON null is allowed through whatever the options say about nullable
        // annotations.
        props[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile),
            Converter = null
            ,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj).Arguments,
            Setter = static (obj, value) => __set_LlmAgentRuntimeProfile_Arguments((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Arguments",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile).GetProperty("Arguments", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        props[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        // Arguments is declared non-nullable but not required. If the member is absent, the setter
        // is not called and the list keeps whatever the object already holds after construction.
        props[3].IsGetNullable = false;
        props[3].IsSetNullable = false;

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlySet<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile),
            Converter = null
            ,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj).EnvironmentAllowlist,
            Setter = static (obj, value) => __set_LlmAgentRuntimeProfile_EnvironmentAllowlist((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "EnvironmentAllowlist",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile).GetProperty("EnvironmentAllowlist", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlySet<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        props[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
        // EnvironmentAllowlist follows the same rules as Arguments: non-nullable when annotation
        // checks are on, but optional in the JSON.
        props[4].IsGetNullable = false;
        props[4].IsSetNullable = false;

        return props;
    }

    /// <summary>
    /// Fast write path that skips the general metadata walk. A null profile becomes the JSON
    /// literal null. Otherwise it writes the five members in a fixed order using pre-encoded names.
    /// Reordering these calls changes the output order and does not affect reading.
    /// </summary>
    private void LlmAgentRuntimeProfileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Utf8JsonWriter.WriteString writes a JSON null when the string is null. A null
        // DeclaredAdapterVersion therefore appears as "DeclaredAdapterVersion": null rather than
        // being omitted.
        writer.WriteString(PropName_Id, value.Id);
        writer.WriteString(PropName_DeclaredRuntimeVersion, value.DeclaredRuntimeVersion);
        writer.WriteString(PropName_DeclaredAdapterVersion, value.DeclaredAdapterVersion);
        // The collection handlers write only a value, so the property name has to be emitted
        // first. Otherwise the writer would be asked for a bare value inside an object and would
        // throw.
        writer.WritePropertyName(PropName_Arguments);
        IReadOnlyListStringSerializeHandler(writer, value.Arguments);
        writer.WritePropertyName(PropName_EnvironmentAllowlist);
        IReadOnlySetStringSerializeHandler(writer, value.EnvironmentAllowlist);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Constructor-parameter view of the two init members. IsMemberInitializer marks them as
    /// members set through an object initializer rather than real constructor arguments. Position 0
    /// and 1 must stay aligned with the args indexes used by the creator above.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentRuntimeProfileCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Id",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "DeclaredRuntimeVersion",
            ParameterType = typeof(string),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };
    /// <summary>
    /// Cached metadata accessor for the runtime-state base type, using the same lazy
    /// store-on-first-read pattern as the profile.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration> LlmAgentRuntimeStateConfiguration
    {
        get => _LlmAgentRuntimeStateConfiguration ?? (_LlmAgentRuntimeStateConfiguration = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration)));
    }

    /// <summary>
    /// Builds metadata for the runtime-state base type. It has no creator, no properties and no
    /// fast serialize handler, so every value passes through the polymorphism table. The "type"
    /// discriminator is read and written as the first member to choose the concrete subtype.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration> Create_LlmAgentRuntimeStateConfiguration(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmAgentRuntimeStateConfigurationPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
                {
                    // An unrecognized "type" value makes deserialization throw instead of falling
                    // back to the base type. The base type cannot be instantiated here anyway,
                    // having no creator.
                    IgnoreUnrecognizedTypeDiscriminators = false,
                    TypeDiscriminatorPropertyName = "type",
                    UnknownDerivedTypeHandling = global::System.Text.Json.Serialization.JsonUnknownDerivedTypeHandling.FailSerialization,
                    DerivedTypes =
                    {
                        new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(
                            derivedType: typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentIsolatedRuntimeState),
                            typeDiscriminator: "isolated"),
                        new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(
                            derivedType: typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentAdoptedRuntimeState),
                            typeDiscriminator: "adopted"),
                    },
                },
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
            // The disallow rule also applies at the base level, so stray members are rejected
            // there as well.
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns a zero-length array because the base type exposes no members of its own to JSON.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentRuntimeStateConfigurationPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var props = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[0];
        return props;
    }
    /// <summary>
    /// Cached metadata accessor for the Azure API mode enum.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode> LlmAzureApiMode
    {
        get => _LlmAzureApiMode ?? (_LlmAzureApiMode = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode)));
    }

    /// <summary>
    /// Enums are described as plain values, not objects. When no runtime converter overrides it,
    /// the value is handled by the generic string-enum converter, which matches the context-wide
    /// choice to write enums as names.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode> Create_LlmAzureApiMode(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode> jsonTypeInfo))
        {
            // The string-enum converter is handed to ExpandConverter together with the type and
            // options, and the value metadata is built around whatever converter that call
            // returns.
            global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode>(), options, true);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached metadata accessor for the Azure authentication mode enum, following the same lazy
    /// pattern.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode> LlmAzureAuthenticationMode
    {
        get => _LlmAzureAuthenticationMode ?? (_LlmAzureAuthenticationMode = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode)));
    }

    /// <summary>
    /// Same string-enum value metadata as the API mode, for the authentication mode enum.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode> Create_LlmAzureAuthenticationMode(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode>(), options, true);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached metadata accessor for the Azure cloud enum.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureCloud> LlmAzureCloud
    {
        get => _LlmAzureCloud ?? (_LlmAzureCloud = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureCloud>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureCloud)));
    }

    /// <summary>
    /// Same string-enum value metadata again, for the cloud enum. Renaming a member of this enum
    /// changes its JSON text and breaks reading of values that were already stored.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureCloud> Create_LlmAzureCloud(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureCloud>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureCloud> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureCloud), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureCloud>(), options, true);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureCloud>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached metadata accessor for the Azure configuration object.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration> LlmAzureConfiguration
    {
        get => _LlmAzureConfiguration ?? (_LlmAzureConfiguration = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)));
    }

    /// <summary>
    /// Builds metadata for LlmAzureConfiguration. Unlike the profile, it is created through a
    /// parameterless constructor, and every member is then assigned through property setters.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration> Create_LlmAzureConfiguration(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration>
            {
                // A new configuration is created before any JSON members are applied. Members
                // absent from the JSON keep whatever values the constructor and initializers give
                // them.
                ObjectCreator = static () => new global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmAzureConfigurationPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = LlmAzureConfigurationSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
            // As with the profile, an Azure configuration JSON object with an unknown member name
            // fails to deserialize.
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
