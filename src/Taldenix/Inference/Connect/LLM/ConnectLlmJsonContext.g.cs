#pragma warning disable CS0162

namespace Taldenix.Inference.Connect.LLM
{
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference> _LlmExplicitCacheReference;

        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_MaxResults")]
        private static extern void __set_LlmDocumentSearchTool_MaxResults(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool obj, int? value);

        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_CollectionIds")]
        private static extern void __set_LlmDocumentSearchTool_CollectionIds(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool obj, global::System.Collections.Generic.IReadOnlyList<string> value);

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool> Create_LlmDocumentSearchTool(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool((global::System.Collections.Generic.IReadOnlyList<string>)args[0],(int?)args[1]),
                    PropertyMetadataInitializer = _ => LlmDocumentSearchToolPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmDocumentSearchToolCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(int?)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmDocumentSearchToolPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool)obj).MaxResults,
                Setter = static (obj, value) => __set_LlmDocumentSearchTool_MaxResults((global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxResults",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool).GetProperty("MaxResults", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool)obj).CollectionIds,
                Setter = static (obj, value) => __set_LlmDocumentSearchTool_CollectionIds((global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CollectionIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool).GetProperty("CollectionIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.LLM.LlmHostedToolKind> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmDocumentSearchTool).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolKind), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Common.LLM.LlmHostedToolKind>(options, info2);
            return properties;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmDocumentSearchToolCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "CollectionIds",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "MaxResults",
                ParameterType = typeof(int?),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference> LlmExplicitCacheReference
        {
            get => _LlmExplicitCacheReference ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference> Create_LlmExplicitCacheReference(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference((string)args[0],(string)args[1],(string)args[2],(global::System.DateTimeOffset?)args[3]),
                    PropertyMetadataInitializer = _ => LlmExplicitCacheReferencePropInit(options),
                    ConstructorParameterMetadataInitializer = LlmExplicitCacheReferenceCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmExplicitCacheReference).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string), typeof(string), typeof(string), typeof(global::System.DateTimeOffset?)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
