/*
 * Describes to System.Text.Json how to create, read and write two types: LegacyToolOutputText,
 * built through its one-string constructor with a required Text property and with unknown JSON
 * members rejected, and LlmAccountUsageObservation, whose ObservedAt and Source are assigned when
 * the object is created. Each Create_ method first checks whether the options supply a runtime
 * converter for the type and builds object metadata only if they do not. On both paths it then
 * records this context as the originating resolver. The public LlmAccountUsageObservation property
 * caches the type info it resolves through Options.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using JsonException = System.Text.Json.JsonException;

using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// JSON Serializer Context for AOT support
/// </summary>
internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Cache behind the LlmAccountUsageObservation property; it stays null until that property is
    /// first read.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation>? _LlmAccountUsageObservation;

    /// <summary>
    /// Binds directly to the set_Text accessor of LegacyToolOutputText, so the property Setter
    /// below can assign Text whatever that accessor's visibility.
    /// </summary>
    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Text")]
    private static extern void __set_LegacyToolOutputText_Text(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText obj, string value);

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText> Create_LegacyToolOutputText(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the options register a converter for this type, that converter's type info is used
        // as is and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText>
            {
                // With ObjectCreator null there is no parameterless path, so deserialization
                // always uses the parameterized creator. It passes args[0], the JSON value bound
                // to the "Text" parameter, cast to string.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText((string)args[0]),
                PropertyMetadataInitializer = _ => LegacyToolOutputTextPropInit(options),
                ConstructorParameterMetadataInitializer = LegacyToolOutputTextCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(string) }, modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
            // Makes reading fail with a JsonException when the payload holds a member other than
            // Text, for example {"Text":"a","Extra":1}.
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        // Set on both branches, so type info that came from a custom converter is also tied to
        // this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LegacyToolOutputTextPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // One slot, because Text is the only property described for this type.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText)obj).Text,
            Setter = static (obj, value) => __set_LegacyToolOutputText_Text((global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Text",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputText).GetProperty("Text",
                        global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // A JSON object without "Text" fails to deserialize. The two nullability flags mark Text
        // as non-null for whatever nullable-annotation checks the options enforce.
        properties[0].IsRequired = true;
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// The parameter name "Text" matches the property, so the value read for that property fills
    /// Position 0, which is args[0] in the creator. There is no default to fall back on.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LegacyToolOutputTextCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Text",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// On first access the info is resolved through Options.GetTypeInfo and stored in the field,
    /// and later reads return the cached instance.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation> LlmAccountUsageObservation
        => _LlmAccountUsageObservation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation> Create_LlmAccountUsageObservation(global::System.Text.Json.JsonSerializerOptions options)
    {
        // As with LegacyToolOutputText, a converter registered in the options takes precedence
        // over the object metadata below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation()
                {
                    ObservedAt = (global::System.DateTimeOffset)args[0],
                    Source = (string)args[1],
                },
                PropertyMetadataInitializer = _ => LlmAccountUsageObservationPropInit(options),
                ConstructorParameterMetadataInitializer = LlmAccountUsageObservationCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAccountUsageObservation>(options, objectInfo);
            // UnmappedMemberHandling is left unset here, so unknown members follow the options'
            // own setting instead of being rejected as they are for LegacyToolOutputText.
            jsonTypeInfo.NumberHandling = null;
        }

        // This ties the returned info to this context on the converter path as well as on the
        // metadata path.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
