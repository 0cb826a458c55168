using Taldenix.Inference.Common.LLM;
using System;
using System.Buffers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace Taldenix.Inference.Connect.LLM;

internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver {
    private JsonTypeInfo<LlmCompactionSide>? _LlmCompactionSide;

    public JsonTypeInfo<LlmCompactionSide> LlmCompactionSide => _LlmCompactionSide ?? (_LlmCompactionSide = (JsonTypeInfo<LlmCompactionSide>)Options.GetTypeInfo(typeof(LlmCompactionSide)));

#nullable disable annotations
    private JsonTypeInfo<LlmCompactionSide> Create_LlmCompactionSide(JsonSerializerOptions options) {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmCompactionSide>(options, out JsonTypeInfo<LlmCompactionSide> jsonTypeInfo)) {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<LlmCompactionSide>(options, JsonMetadataServices.GetEnumConverter<LlmCompactionSide>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private JsonTypeInfo<LlmConnection>? _LlmConnection;

    public JsonTypeInfo<LlmConnection> LlmConnection => _LlmConnection ?? (_LlmConnection = (JsonTypeInfo<LlmConnection>)Options.GetTypeInfo(typeof(LlmConnection)));

#nullable disable annotations
    private JsonTypeInfo<LlmConnection> Create_LlmConnection(JsonSerializerOptions options) {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmConnection>(options, out JsonTypeInfo<LlmConnection> jsonTypeInfo)) {
            JsonObjectInfoValues<LlmConnection> objectInfo = new JsonObjectInfoValues<LlmConnection> {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new LlmConnection { Version = (string)args[0], Transport = (LlmTransport)args[1], Endpoint = (string)args[2] },
                PropertyMetadataInitializer = _ => LlmConnectionPropInit(options),
                ConstructorParameterMetadataInitializer = LlmConnectionCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(LlmConnection).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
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
#nullable enable annotations
}
