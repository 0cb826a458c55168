/*
 * Supplies System.Text.Json contract metadata on ConnectLlmJsonContext for two types: the
 * LlmQuotaState enum and the LlmQuotaWindow object. Each public property reads its metadata from
 * Options on first access and caches it in a backing field. Each Create_ method builds that
 * metadata unless TryGetTypeInfoForRuntimeCustomConverter already supplies it. LlmQuotaState is
 * handled as a single enum value, while LlmQuotaWindow is built from constructor-style arguments
 * plus separately initialized property metadata, and both results name this context as their
 * originating resolver.
 */
#pragma warning disable CS8618 // Non-nullable field is uninitialized. Consider declaring as nullable.
#pragma warning disable CS0612 // Type or member is obsolete
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS0649 // Field is never assigned to, and will always have its default value
#pragma warning disable CS0169 // The field is never used

namespace Taldenix.Inference.Connect.LLM
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Runtime.CompilerServices;
    using System.Diagnostics.CodeAnalysis;
   /// <summary>
    /// Generated serialization context
    /// </summary>
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Null until the LlmQuotaState property is first read; after that, the cached metadata
        /// instance is returned without calling Options again.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaState>? _LlmQuotaState;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaState> LlmQuotaState => _LlmQuotaState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaState>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmQuotaState));

        /// <summary>
        /// Builds the LlmQuotaState metadata for the given options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaState> Create_LlmQuotaState(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this helper returns metadata for a converter found in options, that metadata is
            // kept and the enum path below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmQuotaState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaState> jsonTypeInfo))
            {
                // GetEnumConverter only accepts enum types, so LlmQuotaState is an enum; options
                // is passed so the converter is built for these settings.
                var enumConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmQuotaState>(options);

                // CreateValueInfo describes the enum as one value read and written by the
                // converter, with no property metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaState>(options, enumConverter);
            }

            // Set on both branches so the metadata, including metadata from the runtime-converter
            // branch, reports this context as its producer.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Null until the LlmQuotaWindow property is first read, then holds the cached metadata.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow>? _LlmQuotaWindow;
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow> LlmQuotaWindow => _LlmQuotaWindow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow));

        /// <summary>
        /// Builds the LlmQuotaWindow object metadata for the given options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow> Create_LlmQuotaWindow(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow>
                {
                    // With ObjectCreator null, deserialization uses the parameterized creator:
                    // args[0] is cast to string and assigned to Id, so an incoming Id of "w1"
                    // yields new LlmQuotaWindow { Id = "w1" }. Parameter metadata comes from
                    // LlmQuotaWindowCtorParamInit and property metadata from
                    // LlmQuotaWindowPropInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow() { Id = (string)args[0] },
                    PropertyMetadataInitializer = _ => LlmQuotaWindowPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmQuotaWindowCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                // Because SerializeHandler is null, writing follows the property metadata. The
                // empty PolymorphismOptions registers no derived types.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmQuotaWindow>(options, objectInfo);
                // Null leaves number handling to the setting in options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks the object metadata as coming from this context, as for LlmQuotaState above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
