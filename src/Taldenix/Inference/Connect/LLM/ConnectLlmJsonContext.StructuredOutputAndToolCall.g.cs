using System;
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Common.LLM;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Microsoft.ML.Tokenizers;
using Taldenix.Inference.Connect.LLM.Internal;
namespace Taldenix.Inference.Connect.LLM;
internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<LlmToolCall>? _LlmToolCall;
    /// <summary>
    /// UnsafeAccessor binds by member name when first used, so renaming a setter on
    /// LlmStructuredOutputRequest breaks deserialization at run time rather than at compile time.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Name")]
    private static extern void __set_LlmStructuredOutputRequest_Name(LlmStructuredOutputRequest obj, string value);
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Description")]
    private static extern void __set_LlmStructuredOutputRequest_Description(LlmStructuredOutputRequest obj, string value);
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Schema")]
    private static extern void __set_LlmStructuredOutputRequest_Schema(LlmStructuredOutputRequest obj, JsonElement value);
    private JsonTypeInfo<LlmStructuredOutputRequest> Create_LlmStructuredOutputRequest(JsonSerializerOptions options)
    {
        // When the options carry a converter for this type, that converter's type info is used
        // unchanged, and none of the metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmStructuredOutputRequest>(options, out JsonTypeInfo<LlmStructuredOutputRequest> jsonTypeInfo))
        {
            JsonObjectInfoValues<LlmStructuredOutputRequest> objectInfo = new JsonObjectInfoValues<LlmStructuredOutputRequest>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = delegate(object[] args)
                {
                    // Only Name and Schema are passed as constructor arguments because they are
                    // the required members; Description, when present in the JSON, is assigned
                    // afterwards through its property setter.
                    return new LlmStructuredOutputRequest { Name = (string)args[0], Schema = (JsonElement)args[1] };
                },
                PropertyMetadataInitializer = delegate
                {
                    return LlmStructuredOutputRequestPropInit(options);
                },
                ConstructorParameterMetadataInitializer = LlmStructuredOutputRequestCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(LlmStructuredOutputRequest).GetConstructor(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    binder: null,
                    Array.Empty<Type>(),
                    modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions(),
                TypeClassifierFactory = null
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null means the type takes no number handling of its own and inherits the setting
            // from the options.
            jsonTypeInfo.NumberHandling = null;
        }
        // This is set on both paths, including when a converter supplied the type info, so the
        // resolver that produced it is always recorded.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static JsonPropertyInfo[] LlmStructuredOutputRequestPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(LlmStructuredOutputRequest),
            Converter = null,
            Getter = static obj => ((LlmStructuredOutputRequest)obj).Name,            Setter = static (obj, value) => __set_LlmStructuredOutputRequest_Name((LlmStructuredOutputRequest)obj, value!),            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(LlmStructuredOutputRequest).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Name is both required and non-nullable, so a payload that omits it, or sets it to null,
        // fails to deserialize instead of producing a request with no name.
        properties[0].IsRequired = true;
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(LlmStructuredOutputRequest),
            Converter = null,
            Getter = static obj => ((LlmStructuredOutputRequest)obj).Description,            Setter = static (obj, value) => __set_LlmStructuredOutputRequest_Description((LlmStructuredOutputRequest)obj, value!),            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Description",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(LlmStructuredOutputRequest).GetProperty("Description", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null),
        };

        // Description is the only member without IsRequired or nullability flags, so it may be
        // absent or null in the JSON.
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

        var info2 = new JsonPropertyInfoValues<JsonElement>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(LlmStructuredOutputRequest),
            Converter = null,
            Getter = static obj => ((LlmStructuredOutputRequest)obj).Schema,            Setter = static (obj, value) => __set_LlmStructuredOutputRequest_Schema((LlmStructuredOutputRequest)obj, value!),            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Schema",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(LlmStructuredOutputRequest).GetProperty("Schema", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(JsonElement), Array.Empty<Type>(), modifiers: null),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo<JsonElement>(options, info2);
        // Schema is a JsonElement, a struct that cannot be null, so only presence is enforced; a
        // JSON null still yields an element whose ValueKind is Null.
        properties[2].IsRequired = true;

        return properties;
    }

    /// <summary>
    /// Positions here must match the args indexes in the creator delegate: args[0] is Name and
    /// args[1] is Schema.
    /// </summary>
    private static JsonParameterInfoValues[] LlmStructuredOutputRequestCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new JsonParameterInfoValues
        {
            Name = "Schema",
            ParameterType = typeof(JsonElement),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        }
    };

        public JsonTypeInfo<LlmToolCall> LlmToolCall
        {
            // Resolves through Options rather than calling Create_LlmToolCall directly, so the
            // instance that gets cached is the one the options hold; ??= makes repeated reads
            // return that cached instance.
            get => _LlmToolCall ??= (JsonTypeInfo<LlmToolCall>)Options.GetTypeInfo(typeof(LlmToolCall));
        }
        private JsonTypeInfo<LlmToolCall> Create_LlmToolCall(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<LlmToolCall>(options, out JsonTypeInfo<LlmToolCall> jsonTypeInfo))
            {
                JsonObjectInfoValues<LlmToolCall> objectInfo = new JsonObjectInfoValues<LlmToolCall>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = delegate(object[] args)
                    {
                        // The three strings go to the constructor in declaration order, so the
                        // order of the Type array in ConstructorAttributeProviderFactory and of
                        // the parameter metadata must be kept the same as this call.
                        return new LlmToolCall((string)args[0], (string)args[1], (string)args[2]);
                    },
                    PropertyMetadataInitializer = delegate
                    {
                        return LlmToolCallPropInit(options);
                    },
                    ConstructorParameterMetadataInitializer = LlmToolCallCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(LlmToolCall).GetConstructor(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        binder: null,
                        new Type[] { typeof(string), typeof(string), typeof(string) },
                        modifiers: null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
}
