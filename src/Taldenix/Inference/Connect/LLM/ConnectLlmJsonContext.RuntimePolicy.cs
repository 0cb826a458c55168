/*
 * Supplies System.Text.Json metadata for the runtime policy, its kind enum, the runtime profile
 * and the login services, so these types can be handled without reflection-driven discovery. Each
 * public property lazily asks the context's Options for a type's metadata and caches the result in
 * its backing field. Each Create_ method first defers to a converter registered in the options at
 * run time; otherwise it builds object or value metadata, and the object metadata fills its
 * property list lazily through a PropInit method. Every path stamps this context as the metadata's
 * originating resolver.
 */
namespace Taldenix.Inference.Connect.LLM;

internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Stays null until the LlmAgentRuntimePolicy getter first runs, then holds the metadata for
    /// later reads.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy>? _LlmAgentRuntimePolicy;
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy> LlmAgentRuntimePolicy
    {
        // The ??= means Options.GetTypeInfo runs on first access and the cast result is reused
        // afterwards; the cast holds because the options return metadata for the exact type
        // requested.
        get => _LlmAgentRuntimePolicy ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy));
    }

    /// <summary>
    /// Builds policy metadata for the given options; a converter the options hold for this type at
    /// run time wins over the shape described below.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy> Create_LlmAgentRuntimePolicy(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy> jsonTypeInfo))
        {
            // No object creator, parameterized creator or setter is supplied, so this metadata can
            // write a policy but gives the serializer no way to build one while reading.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmAgentRuntimePolicyPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Default number handling leaves numeric members to whatever the options specify.
            jsonTypeInfo.NumberHandling = default;
        }

        // Set on both branches, so metadata taken from a run-time converter also reports this
        // context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the single serialized member, Kind, read through a typed getter cast from object;
    /// the array length of 1 must match the number of slots filled.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentRuntimePolicyPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = true,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy)obj).Kind,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Kind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind>(options, info0);

        return properties;
    }

    /// <summary>
    /// Cache for the enum metadata, filled on the first read of LlmAgentRuntimePolicyKind.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind>? _LlmAgentRuntimePolicyKind;
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind> LlmAgentRuntimePolicyKind
    {
        get => _LlmAgentRuntimePolicyKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind));
    }

    /// <summary>
    /// Enum metadata is value metadata: no members, just a converter that reads and writes the
    /// whole value.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind> Create_LlmAgentRuntimePolicyKind(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind> jsonTypeInfo))
        {
            // GetEnumConverter returns the library's enum converter configured from these options;
            // a string enum converter registered in the options is picked up earlier by the
            // run-time converter check instead.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cache for profile metadata, filled on the first read of LlmAgentRuntimeProfile.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>? _LlmAgentRuntimeProfile;
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile> LlmAgentRuntimeProfile
    {
        get => _LlmAgentRuntimeProfile ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile> Create_LlmAgentRuntimeProfile(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile> jsonTypeInfo))
        {
            // Profiles are built by passing Id and DeclaredRuntimeVersion as creator arguments, so
            // both values are known when the object is initialized rather than assigned
            // afterwards.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile() { Id = (string)args[0], DeclaredRuntimeVersion = (string)args[1] },
                PropertyMetadataInitializer = _ => LlmAgentRuntimeProfilePropInit(options),
                ConstructorParameterMetadataInitializer = LlmAgentRuntimeProfileCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
            // Disallow makes reading fail with a JsonException when the JSON carries a member the
            // metadata does not map, for example an extra "Extra" field next to Id and
            // DeclaredRuntimeVersion.
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// UnsafeAccessor binds this extern to the property setter by its name, set_DevicePrompt, so
    /// the value can be stored even where the setter is not accessible from here; if no such method
    /// exists, the call fails at run time rather than at build time.
    /// </summary>
    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_DevicePrompt")]
    private static extern void __set_LlmAgentRuntimeLoginServices_DevicePrompt(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices obj, global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt value);

    /// <summary>
    /// Same binding for the Terminals setter; the name string must match the property name, or
    /// calls through this accessor fail when made.
    /// </summary>
    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Terminals")]
    private static extern void __set_LlmAgentRuntimeLoginServices_Terminals(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices obj, global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory value);

    /// <summary>
    /// Describes the two login-service members, each with a typed getter and a setter routed
    /// through the accessors above; slots 0 and 1 must both be filled to match the array length of
    /// 2.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentRuntimeLoginServicesPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices)obj).DevicePrompt,
            Setter = static (obj, value) => __set_LlmAgentRuntimeLoginServices_DevicePrompt((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DevicePrompt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices).GetProperty("DevicePrompt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices)obj).Terminals,
            Setter = static (obj, value) => __set_LlmAgentRuntimeLoginServices_Terminals((global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Terminals",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices).GetProperty("Terminals", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>(options, info1);

        return properties;
    }
}
