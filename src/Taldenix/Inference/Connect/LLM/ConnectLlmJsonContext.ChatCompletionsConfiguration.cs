/*
 * Supplies System.Text.Json contract metadata for the chat completions configuration, its
 * output-limit enum in plain and nullable form, and the chat message type, as one part of a
 * partial JsonSerializerContext. Each public property lazily fills a private cache field by asking
 * Options.GetTypeInfo for its type. The matching Create_ method first defers to a converter found
 * on the options at runtime, otherwise builds object or value metadata, and in both cases records
 * this context as the originating resolver. The configuration's two properties are written through
 * accessor methods that call their setters by name, while the message type can only be built
 * through its two-string constructor and rejects unknown JSON members.
 */
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM
{
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Each cache field stays null until its property is first read, then keeps the resolved
        /// metadata for the life of this context instance.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration> _LlmChatCompletionsConfiguration;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField> _LlmChatCompletionsOutputLimitField;
        /// <summary>
        /// The nullable enum needs its own cache because Nullable&lt;T&gt; is a distinct type with
        /// separate metadata from the plain enum.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?> _NullableLlmChatCompletionsOutputLimitField;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatMessage> _LlmChatMessage;

        /// <summary>
        /// The runtime binds this bodiless extern to the instance method named set_OutputLimitField
        /// on obj, ignoring its accessibility, so the property Setter below can assign the value
        /// during deserialization.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_OutputLimitField")]
        static extern void __set_LlmChatCompletionsConfiguration_OutputLimitField(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration obj, global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField? value);

        /// <summary>
        /// Same binding as above for set_UsePromptCacheKey; the bool? parameter lets a JSON null be
        /// stored as null rather than false.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_UsePromptCacheKey")]
        static extern void __set_LlmChatCompletionsConfiguration_UsePromptCacheKey(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration obj, bool? value);

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration> LlmChatCompletionsConfiguration
        {
            // GetTypeInfo returns the non-generic JsonTypeInfo, so the cast restores the typed
            // form; the result is cached so later reads skip the options lookup.
            get => _LlmChatCompletionsConfiguration ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration> Create_LlmChatCompletionsConfiguration(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this reports success, jsonTypeInfo already comes from a converter supplied
            // through the options at runtime, and the object contract below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration>
                {
                    // Deserialization creates an empty instance with the parameterless
                    // constructor, then assigns each property through its Setter; the
                    // parameterized creator is null for that reason.
                    ObjectCreator = static () => new global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LlmChatCompletionsConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration>(options, objectInfo);
                // Null here means the number handling configured on the options applies unchanged.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set in both branches, so metadata from a runtime converter is also marked as coming
            // from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmChatCompletionsConfigurationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of property infos filled below; adding a
            // property means raising it and using the next index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)obj).OutputLimitField,
                Setter = static (obj, value) => __set_LlmChatCompletionsConfiguration_OutputLimitField((global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OutputLimitField",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration).GetProperty("OutputLimitField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // The nullable bool maps JSON true and false to values and JSON null to null.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)obj).UsePromptCacheKey,
                Setter = static (obj, value) => __set_LlmChatCompletionsConfiguration_UsePromptCacheKey((global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UsePromptCacheKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration).GetProperty("UsePromptCacheKey", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Index 1 completes the two-entry array; the order of entries is the order properties
            // are written out.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField> LlmChatCompletionsOutputLimitField
        {
            get => _LlmChatCompletionsOutputLimitField ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField> Create_LlmChatCompletionsOutputLimitField(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField> jsonTypeInfo))
            {
                // An enum is a value, not an object, so it gets value metadata wrapping the
                // library's default enum converter for these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?> NullableLlmChatCompletionsOutputLimitField
        {
            get => _NullableLlmChatCompletionsOutputLimitField ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?> Create_NullableLlmChatCompletionsOutputLimitField(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?> jsonTypeInfo))
            {
                // The nullable converter writes JSON null when the value is absent and otherwise
                // hands the value to the enum's converter; reading works the same way in reverse.
                var typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>(options, typeInfo);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatMessage> LlmChatMessage
        {
            get => _LlmChatMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatMessage>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatMessage));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatMessage> Create_LlmChatMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmChatMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatMessage> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmChatMessage>
                {
                    // No parameterless creator is given, so deserializing a message always goes
                    // through its two-string constructor.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmChatMessage((string)args[0]!, (string)args[1]!),
                    PropertyMetadataInitializer = _ => LlmChatMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = LlmChatMessageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmChatMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(string), typeof(string)}, modifiers: null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmChatMessage>(options, objectInfo);
                // Null here leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
                // Disallow makes reading a message fail with a JsonException when its JSON object
                // has any member that maps to no property or constructor parameter of the type,
                // instead of skipping that member.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }
            // Set after either branch, as for the other types, so every message metadata instance
            // reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
