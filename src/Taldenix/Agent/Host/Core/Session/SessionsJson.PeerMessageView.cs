/*
 * Supplies System.Text.Json metadata for NativeRuntimeBinding, PeerMessageKind and
 * PeerMessageView, plus a cached accessor for PeerQuestionView. The public accessors resolve
 * metadata once through Options.GetTypeInfo and keep it in a backing field. The Create_ methods
 * either take a converter registered at runtime in the options or assemble object metadata from
 * three parts: the PropInit property tables, the CtorParamInit parameter tables and the
 * SerializeHandler fast-path writers. Reads build objects through their parameterized constructors
 * with arguments matched by position. Writes can skip the property tables and go straight to the
 * handlers.
 */
namespace Taldenix.Agent.Host.Core.Session;

internal sealed partial class SessionsJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the two property descriptors for NativeRuntimeBinding, Policy at index 0 and
    /// WorkingDirectory at index 1, each bound to the given options so their converters come from
    /// that configuration.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] NativeRuntimeBindingPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        var props = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding),
            Converter = null,
            Getter = static obj => ((Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding)obj).Policy,
            Setter = static (obj, value) => __set_NativeRuntimeBinding_Policy((Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Policy",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding).GetProperty("Policy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind), global::System.Array.Empty<global::System.Type>(), null),
        };

        // CreatePropertyInfo combines the static description in info0 with the options, which
        // supply the enum converter and naming policy used for Policy.
        props[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>(options, info0);

        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding),
            Converter = null,
            Getter = static obj => ((Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding)obj).WorkingDirectory,
            Setter = static (obj, value) => __set_NativeRuntimeBinding_WorkingDirectory((Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "WorkingDirectory",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding).GetProperty("WorkingDirectory", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        props[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // WorkingDirectory is declared string? but flagged as non-nullable for both get and set,
        // so when the options respect nullable annotations a null value is rejected on write and
        // on read.
        props[1].IsGetNullable = false;
        props[1].IsSetNullable = false;

        return props;
    }

    /// <summary>
    /// Fast-path writer that emits NativeRuntimeBinding without consulting the property table, so
    /// the output contains exactly the two properties written here in this order, for example
    /// {"Policy":…,"WorkingDirectory":"/tmp"}.
    /// </summary>
    private void NativeRuntimeBindingSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding value)
    {
        // A null instance becomes the JSON literal null instead of an empty object, and nothing
        // else is written.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_Policy);
        // Policy is delegated to the SdkLlmAgentRuntimePolicyKind type info, so any enum converter
        // configured for that type decides whether it appears as a number or a string.
        System.Text.Json.JsonSerializer.Serialize(writer, value.Policy, SdkLlmAgentRuntimePolicyKind);
        // WriteString writes a JSON null token when WorkingDirectory is null, so the property is
        // always present in the output.
        writer.WriteString(PropName_WorkingDirectory, value.WorkingDirectory);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the two constructor parameters used when reading NativeRuntimeBinding; Position is
    /// the index into the argument array handed to the constructor delegate.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] NativeRuntimeBindingCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // The parameter Name is how a JSON property is matched to a constructor argument, so
            // it must stay in step with the property name Policy declared above.
            Name = "Policy",
            ParameterType = typeof(Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "WorkingDirectory",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerMessageKind> PeerMessageKind
    {
        // The first access resolves through Options, which lands in Create_PeerMessageKind, and
        // stores the result; later accesses return the stored instance without another lookup.
        get => _PeerMessageKind ?? (_PeerMessageKind = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerMessageKind>)Options.GetTypeInfo(typeof(PeerMessageKind)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerMessageKind> Create_PeerMessageKind(System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for PeerMessageKind registered at runtime in the options takes precedence,
        // and the built-in enum handling below is then skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PeerMessageKind>(options, out var jsonTypeInfo))
        {
            // Without a custom converter, the options' enum converter is used, which by default
            // writes the underlying numeric value unless a string enum converter is configured.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<PeerMessageKind>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<PeerMessageKind>(options));
        }
        // Tagging the metadata with this context marks it as produced by this resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerMessageView> PeerMessageView
    {
        get => _PeerMessageView ?? (_PeerMessageView = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerMessageView>)Options.GetTypeInfo(typeof(PeerMessageView)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerMessageView> Create_PeerMessageView(System.Text.Json.JsonSerializerOptions options)
    {
        // Either reuses metadata for a runtime-registered PeerMessageView converter or builds
        // object metadata whose reads always go through the five-argument constructor.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PeerMessageView>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerMessageView> objectInfo))
        {
            // ObjectCreator is null because there is no parameterless construction path; the
            // creator casts args[0] through args[4] to Kind, Sender, SenderTitle, Text and
            // Question in that order, so the positions in PeerMessageViewCtorParamInit must match
            // these casts.
            var objectInfoValues = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PeerMessageView>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new PeerMessageView((PeerMessageKind)args[0], (Taldenix.Agent.Sdk.ConversationOwner)args[1], (string)args[2], (string?)args[3], (string)args[4]),
                PropertyMetadataInitializer = _ => PeerMessageViewPropInit(options),
                ConstructorParameterMetadataInitializer = PeerMessageViewCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(PeerMessageView).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(PeerMessageKind), typeof(Taldenix.Agent.Sdk.ConversationOwner), typeof(string), typeof(string), typeof(string)}, null),
                SerializeHandler = PeerMessageViewSerializeHandler,
                PolymorphismOptions = new System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };
            // CreateObjectInfo ties together the lazily invoked property table, the constructor
            // parameter table and the fast-path writer into one contract.
            objectInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfoValues);
            // A null NumberHandling leaves number handling to whatever the options specify.
            objectInfo.NumberHandling = null;
        }
        objectInfo.OriginatingResolver = this;
        return objectInfo;
    }

    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PeerMessageViewPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // Six descriptors. The first five correspond to the constructor arguments, and the sixth,
        // DisplayTitle, exists only for output.
        var props = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<PeerMessageKind>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PeerMessageView),
            Converter = null,
            Getter = static obj => ((PeerMessageView)obj).Kind,
            Setter = static (obj, value) => __set_PeerMessageView_Kind((PeerMessageView)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Kind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PeerMessageView).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(PeerMessageKind), global::System.Array.Empty<global::System.Type>(), null),
        };

        props[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<PeerMessageKind>(options, info0);

        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Taldenix.Agent.Sdk.ConversationOwner>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PeerMessageView),
            Converter = null,
            Getter = static obj => ((PeerMessageView)obj).Sender,
            Setter = static (obj, value) => __set_PeerMessageView_Sender((PeerMessageView)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Sender",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PeerMessageView).GetProperty("Sender", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Taldenix.Agent.Sdk.ConversationOwner), global::System.Array.Empty<global::System.Type>(), null),
        };

        props[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Taldenix.Agent.Sdk.ConversationOwner>(options, info1);
        // Sender is flagged as non-nullable in both directions, so with nullable annotations
        // respected a JSON null for Sender is rejected.
        props[1].IsGetNullable = false;
        props[1].IsSetNullable = false;

        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PeerMessageView),
            Converter = null,
            Getter = static obj => ((PeerMessageView)obj).SenderTitle,
            Setter = static (obj, value) => __set_PeerMessageView_SenderTitle((PeerMessageView)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SenderTitle",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PeerMessageView).GetProperty("SenderTitle", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        props[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        // SenderTitle is likewise flagged non-nullable for get and set.
        props[2].IsGetNullable = false;
        props[2].IsSetNullable = false;

        var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PeerMessageView),
            Converter = null,
            Getter = static obj => ((PeerMessageView)obj).Text,
            Setter = static (obj, value) => __set_PeerMessageView_Text((PeerMessageView)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Text",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PeerMessageView).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        props[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        // Text is declared string? but still flagged non-nullable here, matching the treatment of
        // WorkingDirectory above.
        props[3].IsGetNullable = false;
        props[3].IsSetNullable = false;

        var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PeerMessageView),
            Converter = null,
            Getter = static obj => ((PeerMessageView)obj).Question,
            Setter = static (obj, value) => __set_PeerMessageView_Question((PeerMessageView)obj, value!),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Question",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PeerMessageView).GetProperty("Question", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        // Question receives no nullability flags, so null passes through in either direction; this
        // agrees with its constructor parameter being nullable with a default.
        props[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

        // DisplayTitle has no setter and no constructor parameter, so a DisplayTitle value in
        // incoming JSON has nowhere to go, while serialization still emits the getter's value.
        var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PeerMessageView),
            Converter = null,
            Getter = static obj => ((PeerMessageView)obj).DisplayTitle,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "DisplayTitle",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PeerMessageView).GetProperty("DisplayTitle", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        props[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
        // Only the get side is flagged, since no set path exists for DisplayTitle.
        props[5].IsGetNullable = false;

        return props;
    }

    /// <summary>
    /// Fast-path writer for PeerMessageView that emits the six properties in fixed order: Kind,
    /// Sender, SenderTitle, Text, Question, DisplayTitle; a null instance becomes the JSON literal
    /// null.
    /// </summary>
    private void PeerMessageViewSerializeHandler(System.Text.Json.Utf8JsonWriter writer, PeerMessageView value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_Kind);
        // Kind goes through the PeerMessageKind accessor, so a runtime converter or string enum
        // setting applied there also shapes this property.
        System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, PeerMessageKind);
        writer.WritePropertyName(PropName_Sender);
        // Sender is written by calling the ConversationOwner handler directly, nesting its output
        // under the Sender name.
        ConversationOwnerSerializeHandler(writer, value.Sender);
        writer.WriteString(PropName_SenderTitle, value.SenderTitle);
        writer.WriteString(PropName_Text, value.Text);
        // A null Question is written as an explicit JSON null rather than being omitted.
        writer.WriteString(PropName_Question, value.Question);
        // DisplayTitle is computed by its getter at write time, which is the only place it appears
        // in the JSON.
        writer.WriteString(PropName_DisplayTitle, value.DisplayTitle);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Five constructor parameters, where Position gives the slot in the args array cast by the
    /// creator delegate above.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PeerMessageViewCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // Kind through Text have no default, so a missing property leaves the type's default
            // in its slot unless the options require constructor parameters. Question has a
            // default of null: reading {"Kind":0,"Sender":{…},"SenderTitle":"A","Text":"hi"} puts
            // null into args[4].
            Name = "Kind",
            ParameterType = typeof(PeerMessageKind),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Sender",
            ParameterType = typeof(Taldenix.Agent.Sdk.ConversationOwner),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "SenderTitle",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Text",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = default,
            IsNullable = false,
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Question",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = default,
            IsNullable = true,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerQuestionView> PeerQuestionView
    {
        // Same lazy, cached resolution as the other accessors, applied to PeerQuestionView.
        get => _PeerQuestionView ?? (_PeerQuestionView = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PeerQuestionView>)Options.GetTypeInfo(typeof(PeerQuestionView)));
    }
}
