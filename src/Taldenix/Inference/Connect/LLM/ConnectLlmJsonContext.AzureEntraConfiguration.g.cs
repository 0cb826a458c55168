#nullable disable warnings
#nullable enable annotations

namespace Taldenix.Inference.Connect.LLM
{
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration> _LlmAzureEntraConfiguration;

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ApiMode")]
        private static extern void __set_LlmAzureConfiguration_ApiMode(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration obj, global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_AuthenticationMode")]
        private static extern void __set_LlmAzureConfiguration_AuthenticationMode(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration obj, global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_DeploymentId")]
        private static extern void __set_LlmAzureConfiguration_DeploymentId(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration obj, string value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ModelProfileId")]
        private static extern void __set_LlmAzureConfiguration_ModelProfileId(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration obj, string value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ApiVersion")]
        private static extern void __set_LlmAzureConfiguration_ApiVersion(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration obj, string value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Entra")]
        private static extern void __set_LlmAzureConfiguration_Entra(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration obj, global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration value);

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAzureConfigurationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj).ApiMode,
                Setter = static (obj, value) => __set_LlmAzureConfiguration_ApiMode((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApiMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration).GetProperty("ApiMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj).AuthenticationMode,
                Setter = static (obj, value) => __set_LlmAzureConfiguration_AuthenticationMode((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AuthenticationMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration).GetProperty("AuthenticationMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj).DeploymentId,
                Setter = static (obj, value) => __set_LlmAzureConfiguration_DeploymentId((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeploymentId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration).GetProperty("DeploymentId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj).ModelProfileId,
                Setter = static (obj, value) => __set_LlmAzureConfiguration_ModelProfileId((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ModelProfileId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration).GetProperty("ModelProfileId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj).ApiVersion,
                Setter = static (obj, value) => __set_LlmAzureConfiguration_ApiVersion((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApiVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration).GetProperty("ApiVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj).Entra,
                Setter = static (obj, value) => __set_LlmAzureConfiguration_Entra((global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Entra",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration).GetProperty("Entra", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration>(options, info5);

            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for the given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration> LlmAzureEntraConfiguration { get => _LlmAzureEntraConfiguration ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration)); }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration> Create_LlmAzureEntraConfiguration(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration((global::Taldenix.Inference.Connect.LLM.LlmAzureCloud)args[0], (global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience)args[1], (global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection)args[2]),
                    PropertyMetadataInitializer = _ => LlmAzureEntraConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAzureEntraConfigurationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureCloud), typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience), typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new()
                    {
                        TypeDiscriminatorPropertyName = null,
                        IgnoreUnrecognizedTypeDiscriminators = false,
                        UnknownDerivedTypeHandling = default,
                    },
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration>(options, objectInfo);
                ((global::System.Text.Json.Serialization.Metadata.JsonTypeInfo)jsonTypeInfo).NumberHandling = null;
                ((global::System.Text.Json.Serialization.Metadata.JsonTypeInfo)jsonTypeInfo).UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            ((global::System.Text.Json.Serialization.Metadata.JsonTypeInfo)jsonTypeInfo).OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}

#nullable restore warnings
