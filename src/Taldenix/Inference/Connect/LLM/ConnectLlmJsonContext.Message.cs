/*
 * Supplies System.Text.Json metadata so LlmMessage values can be read and written through this
 * serializer context. The public LlmMessage property asks the context's Options for the type info
 * and caches it. Create_LlmMessage builds that info: it defers to a custom converter registered at
 * runtime if there is one, and otherwise describes construction through a two-string constructor
 * and rejects unknown JSON members.
 */
namespace Taldenix.Inference.Connect.LLM;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

/// <summary>
/// Connect JSON Serializer Context
/// </summary>
internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Cache for the LlmMessage property, null until that property is first read.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmMessage>? _LlmMessage;

    /// <summary>
    /// Describes a single string value named ModelId at position 0. IsMemberInitializer marks it as
    /// supplied through a member initializer rather than a true constructor argument, and
    /// IsNullable false marks it as not expected to be null.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmInferenceRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ModelId",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// The first read resolves through Options.GetTypeInfo and stores the result, so later reads
    /// reuse the same instance.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmMessage> LlmMessage => this._LlmMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmMessage>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmMessage));

    #region Type resolvers

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmMessage> Create_LlmMessage(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter found in options for LlmMessage wins, and the object metadata below is then
        // skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmMessage> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Common.LLM.LlmMessage>(options, new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmMessage>
            {
                // There is no parameterless creation. Deserialization gathers both values first,
                // then calls the (string, string) constructor with args[0] and args[1] in
                // parameter order.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmMessage((global::System.String)args[0], (global::System.String)args[1]),
                PropertyMetadataInitializer = _ => LlmMessagePropInit(options),
                ConstructorParameterMetadataInitializer = static () => LlmMessageCtorParamInit(),
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::System.String), typeof(global::System.String)}, modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            });
            // Null means number handling falls back to the options' setting.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            // Any JSON property that maps to no LlmMessage member makes deserialization throw a
            // JsonException instead of being ignored.
            jsonTypeInfo.UnmappedMemberHandling = ((global::System.Text.Json.Serialization.JsonUnmappedMemberHandling ?)global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow);
        }
        // Ties the resulting info to this context, including when it came from a runtime
        // converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    #endregion
}
