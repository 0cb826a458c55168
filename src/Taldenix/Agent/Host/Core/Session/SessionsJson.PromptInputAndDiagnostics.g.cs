namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;

#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS0612 // Type or member is obsolete
#pragma warning disable CS0649 // Field 'field' is never assigned to, and will always have its default value 'value'
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 'type_or_member'
#pragma warning disable CS1573 // Parameter has no matching param tag in the XML comment (but other parameters do)
#pragma warning disable CA1305 // Specify IFormatProvider
#pragma warning disable CA1310 // Specify StringComparison for correctness
#pragma warning disable CA1507 // Use nameof instead of literal in argument
#pragma warning disable CA1869 // Cache and reuse JsonSerializerOptions instances
#pragma warning disable CA1861 // Avoid constant arrays as arguments
#pragma warning disable CA1863 // Use 'CompositeFormat'
#pragma warning disable CS8602 // Dereference of a possibly null reference.
#pragma warning disable CS8604 // Possible null reference argument for parameter.
#pragma warning disable CS8606 // Possible null reference assignment to iteration variable.
#pragma warning disable CS8619 // Nullability of reference types in value doesn't match target type.
#pragma warning disable CS8620 // Argument cannot be used for parameter due to differences in the nullability of reference types.


internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PromptInputPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The array length must equal the number of properties filled in below. Adding a property
        // without growing it throws IndexOutOfRangeException.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.PromptInput),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.PromptInput)obj).Text,
            Setter = static (obj, value) => __set_PromptInput_Text((global::Taldenix.Agent.Sdk.PromptInput)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Text",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.PromptInput).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Text is marked non-nullable for both get and set. With nullable annotations respected,
        // reading JSON null into Text throws instead of storing null.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.PromptInput),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.PromptInput)obj).Attachments,
            Setter = static (obj, value) => __set_PromptInput_Attachments((global::Taldenix.Agent.Sdk.PromptInput)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Attachments",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.PromptInput).GetProperty("Attachments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>>(options, info1);
        // Attachments follows the same non-null rule as Text, so a JSON null for the list fails on
        // read when nullable annotations are respected.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.PromptProvenance>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.PromptInput),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.PromptInput)obj).Provenance,
            Setter = static (obj, value) => __set_PromptInput_Provenance((global::Taldenix.Agent.Sdk.PromptInput)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Provenance",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.PromptInput).GetProperty("Provenance", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Agent.Sdk.PromptProvenance), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Provenance leaves the nullability flags unset, so it keeps the defaults and a null
        // Provenance is not rejected on read or write.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.PromptProvenance>(options, info2);
        return properties;
    }

    /// <summary>
    /// This is the fast path writer. It emits properties in a fixed order, Text, Attachments,
    /// Provenance, and skips per-property converter lookup. A value that is null at the top level
    /// is written as the JSON literal null, not an empty object.
    /// </summary>
    private void PromptInputSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Sdk.PromptInput? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Text is written with WriteString even though its metadata marks it non-nullable. A null
        // Text is not rejected on write; the writer emits JSON null for it.
        writer.WriteString(PropName_Text, value.Text);
        writer.WritePropertyName(PropName_Attachments);
        // Attachments is delegated to the list handler rather than written inline. How an empty
        // list or a null list appears on the wire is decided there, not here.
        this.SdkIReadOnlyListLlmAttachmentSerializeHandler(writer, value.Attachments);
        writer.WritePropertyName(PropName_Provenance);
        // Provenance goes through its own handler, which writes null when the value is null. That
        // means a session whose prompt has no provenance still round-trips as "Provenance": null.
        this.PromptProvenanceSerializeHandler(writer, value.Provenance);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Only Text and Attachments are constructor parameters, at positions 0 and 1. Provenance is
    /// absent here, so on read it is set after construction through its property setter. Adding it
    /// here means adding it at position 2 to match the constructor's argument order.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PromptInputCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Text",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Attachments",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic> PromptProjectionDiagnostic
    {
        // The type info is fetched once through Options and cached in the field. The field is not
        // locked, so concurrent first reads may each resolve it, and the last assignment is the
        // one kept.
        get => _PromptProjectionDiagnostic ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic));
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProjectionSeverity> PromptProjectionSeverity
    {
        get => _PromptProjectionSeverity ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProjectionSeverity>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Sdk.PromptProjectionSeverity));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic> Create_PromptProjectionDiagnostic(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered at run time for PromptProjectionDiagnostic replaces the generated
        // contract. When that happens, the constructor binding and the fast path handler below are
        // never used.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic((global::Taldenix.Agent.Sdk.PromptProjectionSeverity)args[0], (string)args[1]),
                PropertyMetadataInitializer = _ => PromptProjectionDiagnosticPropInit(options),
                ConstructorParameterMetadataInitializer = PromptProjectionDiagnosticCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(global::Taldenix.Agent.Sdk.PromptProjectionSeverity),typeof(string) }, modifiers: null),
                SerializeHandler = PromptProjectionDiagnosticSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // The originating resolver is stamped on both the generated info and a runtime converter's
        // info. This lets the options trace the type info back to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PromptProjectionDiagnosticPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Two slots are allocated, one for Severity and one for Message.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.PromptProjectionSeverity>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic)obj).Severity,
            Setter = static (obj, value) => __set_PromptProjectionDiagnostic_Severity((global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Severity",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic).GetProperty("Severity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Agent.Sdk.PromptProjectionSeverity), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.PromptProjectionSeverity>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic)obj).Message,
            Setter = static (obj, value) => __set_PromptProjectionDiagnostic_Message((global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Message",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // Message must not be null when nullable annotations are respected. Severity is a value
        // type and needs no such flags.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        return properties;
    }

    private void PromptProjectionDiagnosticSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_Severity);
        // Severity is an enum and goes through JsonSerializer with the PromptProjectionSeverity
        // type info. Whether it is written as a number or a name therefore follows that type
        // info's converter and the options, so it can change without touching this method.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Severity, PromptProjectionSeverity);
        writer.WriteString(PropName_Message, value.Message);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PromptProjectionDiagnosticCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Severity",
            ParameterType = typeof(global::Taldenix.Agent.Sdk.PromptProjectionSeverity),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Message",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Enums get value metadata backed by the built-in enum converter, with no property list.
    /// Whether undefined numeric values or string names are accepted on read follows the options in
    /// effect.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProjectionSeverity> Create_PromptProjectionSeverity(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options carry a custom converter for this type, that converter wins and the
        // generated metadata is skipped. The originating resolver is still set on it below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Sdk.PromptProjectionSeverity>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProjectionSeverity> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Agent.Sdk.PromptProjectionSeverity>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Agent.Sdk.PromptProjectionSeverity>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProvenance> PromptProvenance
    {
        get => _PromptProvenance ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProvenance>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Sdk.PromptProvenance));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProvenance> Create_PromptProvenance(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Sdk.PromptProvenance>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.PromptProvenance> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Sdk.PromptProvenance>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Sdk.PromptProvenance((string)args[0], (string)args[1], (string)args[2], (string)args[3], (global::System.Text.Json.JsonElement)args[4]),
                PropertyMetadataInitializer = _ => PromptProvenancePropInit(options),
                ConstructorParameterMetadataInitializer = PromptProvenanceCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.PromptProvenance).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(string),typeof(string),typeof(string),typeof(string),typeof(global::System.Text.Json.JsonElement) }, modifiers: null),
                SerializeHandler = PromptProvenanceSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Sdk.PromptProvenance>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
