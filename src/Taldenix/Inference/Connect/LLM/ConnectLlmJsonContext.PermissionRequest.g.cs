namespace Taldenix.Inference.Connect.LLM
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using Taldenix.Inference.Common.LLM;
    using Taldenix.Inference.Connect.LLM.Internal;
    using JsonEncodedText = global::System.Text.Json.JsonEncodedText;

    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext
    {
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Id")]
        private static extern void __set_LlmAgentPermissionChoice_Id(LlmAgentPermissionChoice obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Label")]
        private static extern void __set_LlmAgentPermissionChoice_Label(LlmAgentPermissionChoice obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Kind")]
        private static extern void __set_LlmAgentPermissionChoice_Kind(LlmAgentPermissionChoice obj, LlmAgentPermissionChoiceKind value);

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind> _LlmAgentPermissionChoiceKind;

        private static JsonPropertyInfo[] LlmAgentPermissionChoicePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(LlmAgentPermissionChoice),
                    Converter = null,
                    Getter = static obj => ((LlmAgentPermissionChoice)obj).Id,
                    Setter = static (obj, value) => __set_LlmAgentPermissionChoice_Id((LlmAgentPermissionChoice)obj, value!),
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Id",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(LlmAgentPermissionChoice).GetProperty(
                        "Id",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null,
                        typeof(string),
                        Type.EmptyTypes,
                        null),
                })!;
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(LlmAgentPermissionChoice),
                    Converter = null,
                    Getter = static obj => ((LlmAgentPermissionChoice)obj).Label,
                    Setter = static (obj, value) => __set_LlmAgentPermissionChoice_Label((LlmAgentPermissionChoice)obj, value!),
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Label",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(LlmAgentPermissionChoice).GetProperty(
                        "Label",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null,
                        typeof(string),
                        Type.EmptyTypes,
                        null),
                })!;
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            properties[2] = JsonMetadataServices.CreatePropertyInfo<LlmAgentPermissionChoiceKind>(
                options,
                new JsonPropertyInfoValues<LlmAgentPermissionChoiceKind>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(LlmAgentPermissionChoice),
                    Converter = null,
                    Getter = static obj => ((LlmAgentPermissionChoice)obj).Kind,
                    Setter = static (obj, value) => __set_LlmAgentPermissionChoice_Kind((LlmAgentPermissionChoice)obj, value!),
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Kind",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(LlmAgentPermissionChoice).GetProperty(
                        "Kind",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null,
                        typeof(LlmAgentPermissionChoiceKind),
                        Type.EmptyTypes,
                        null),
                })!;
            properties[2].IsRequired = true;
            return properties;
        }

        private static JsonParameterInfoValues[] LlmAgentPermissionChoiceCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Label",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(LlmAgentPermissionChoiceKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind> LlmAgentPermissionChoiceKind
        {
            get => this._LlmAgentPermissionChoiceKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind));
        }

        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind> Create_LlmAgentPermissionChoiceKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind>(options, JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest> _LlmAgentPermissionRequest;

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest> LlmAgentPermissionRequest => this._LlmAgentPermissionRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest));

        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest> Create_LlmAgentPermissionRequest(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest((global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope)args[0], (global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation)args[1], (global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice>)args[2]),
                    PropertyMetadataInitializer = _ => LlmAgentPermissionRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentPermissionRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest).GetConstructor(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null,
                        [typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope), typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation), typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice>)],
                        null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
