#nullable enable annotations
#nullable disable warnings

#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS1591

namespace Taldenix.Inference.Connect.LLM
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Taldenix.Inference.Connect.LLM.Internal;

    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId>? _ObjectId;
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId>? _ResourceId;
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience>? _LlmAzureTokenAudience;

        private static JsonPropertyInfo[] ClientIdPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId)obj).Value,
                Setter = static (obj, value) => __set_ClientId_Value((global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId).GetProperty("Value", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;

            [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Value")]
            static extern void __set_ClientId_Value(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId obj, string value);
        }

        private static JsonParameterInfoValues[] ClientIdCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Value",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId> Create_ObjectId(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId((string)args[0]),
                    PropertyMetadataInitializer = _ => ObjectIdPropInit(options),
                    ConstructorParameterMetadataInitializer = ObjectIdCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ObjectIdPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId)obj).Value,
                Setter = static (obj, value) => __set_ObjectId_Value((global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId).GetProperty("Value", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;

            [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Value")]
            static extern void __set_ObjectId_Value(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId obj, string value);
        }

        private static JsonParameterInfoValues[] ObjectIdCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Value",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId> ObjectId
        {
            get => _ObjectId ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId));
        }

        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId> Create_ResourceId(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId((string)args[0]),
                    PropertyMetadataInitializer = _ => ResourceIdPropInit(options),
                    ConstructorParameterMetadataInitializer = ResourceIdCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ResourceIdPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId)obj).Value,
                Setter = static (obj, value) => __set_ResourceId_Value((global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId).GetProperty("Value", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;

            [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Value")]
            static extern void __set_ResourceId_Value(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId obj, string value);
        }

        private static JsonParameterInfoValues[] ResourceIdCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Value",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId> ResourceId
        {
            get => _ResourceId ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId));
        }

        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience> Create_LlmAzureTokenAudience(JsonSerializerOptions options)
        {
            if (TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience>? jsonTypeInfo))
            {
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }
            var converter = (JsonConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience>)JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience>(options, converter);
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience> LlmAzureTokenAudience
        {
            get => _LlmAzureTokenAudience ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience));
        }
    }
}
