/*
 * Supplies System.Text.Json metadata and direct writers for LLM connection settings: capability
 * overrides, chat-completions configuration, its output-limit enum and the Copilot authentication
 * and configuration types. Each public JsonTypeInfo property fetches its metadata once through
 * Options.GetTypeInfo and keeps it in a backing field. Each Create_ method first lets
 * TryGetTypeInfoForRuntimeCustomConverter supply the metadata when a converter registered in the
 * options covers the type. Otherwise it builds object or value metadata itself, and on both paths
 * it marks this context as the OriginatingResolver. The serialize handlers write properties in a
 * fixed order and hand each nested value to the matching type info or to another handler of this
 * context.
 */
namespace Taldenix.Agent.Host.Core.Connections
{
    using Taldenix.Inference.Connect.LLM;
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    /// <content>AOT-safe JsonSerializerContext segment for LLM capability overrides and chat-completions configuration.</content>
    internal sealed partial class ConnectionJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a JSON null for a null argument; otherwise writes one object with every
        /// capability property, in the order below, under the names held in the PropName_ members.
        /// No property is ever skipped, so an unset capability appears as JSON null rather than
        /// being left out. Most values are nullable InferenceSupport and go through
        /// NullableInferenceSupport, the two limits go through nullable integer metadata, and
        /// ReasoningLevels goes to this context's set handler.
        /// </summary>
        private void LlmCapabilityOverridesSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides? value)
        {
            // A null object becomes a literal null, so the writer still holds a complete value at
            // the position the caller opened.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // From here on, each property name must be written immediately before its value, or
            // the writer is left with a name that has no value.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_SupportsStreaming);
            // Passing an explicit JsonTypeInfo makes the serializer use that metadata for the
            // declared nullable type instead of looking the type up at run time.
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsStreaming, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsStreamingUsage);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsStreamingUsage, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsUsageDeltas);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsUsageDeltas, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsReasoningText);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsReasoningText, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsModelListing);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsModelListing, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsAccountUsage);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsAccountUsage, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsJsonSchema);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsJsonSchema, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsJsonObject);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsJsonObject, NullableInferenceSupport);
            writer.WritePropertyName(PropName_ReasoningLevels);
            // The name is written first and this context's set handler then takes over the value
            // position, so this handler keeps no separate state for the set.
            this.IReadOnlySetLlmReasoningLevelSerializeHandler(writer, value.ReasoningLevels);

            writer.WritePropertyName(PropName_SupportsTemperature);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsTemperature, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsTopP);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsTopP, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsTopK);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsTopK, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsSeed);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsSeed, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsPresencePenalty);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsPresencePenalty, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsFrequencyPenalty);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsFrequencyPenalty, NullableInferenceSupport);
            writer.WritePropertyName(PropName_MaxStopSequences);
            // MaxStopSequences is a count, not a support flag, so it uses int? metadata. An unset
            // value is written as null, and 4 is written as the number 4.
            System.Text.Json.JsonSerializer.Serialize(writer, value.MaxStopSequences, NullableInt32);
            writer.WritePropertyName(PropName_SupportsToolUse);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsToolUse, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsAgentSessions);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsAgentSessions, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsAgentToolUse);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsAgentToolUse, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsAgentTurnInstructions);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsAgentTurnInstructions, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsPromptImages);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsPromptImages, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsPromptDocuments);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsPromptDocuments, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsToolResultImages);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsToolResultImages, NullableInferenceSupport);
            writer.WritePropertyName(PropName_SupportsToolResultDocuments);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsToolResultDocuments, NullableInferenceSupport);
            writer.WritePropertyName(PropName_MaxContextTokens);
            // MaxContextTokens uses long? metadata, so token limits above the int range are
            // written without loss.
            System.Text.Json.JsonSerializer.Serialize(writer, value.MaxContextTokens, NullableInt64);
            writer.WritePropertyName(PropName_SupportsServiceTiers);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SupportsServiceTiers, NullableInferenceSupport);
            // Closes the object opened above; every property in the fixed list has been written by
            // this point.
            writer.WriteEndObject();
        }

        /// <summary>
        /// On the first read the getter resolves metadata through Options and casts it to the
        /// generic form, then stores it so later reads return the same instance. The cast throws if
        /// Options returns metadata of another type.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration> LlmChatCompletionsConfiguration
        {
            get => this._LlmChatCompletionsConfiguration ?? (this._LlmChatCompletionsConfiguration = (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration>)this.Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)));
        }

        /// <summary>
        /// When the runtime-converter check fails, this builds object metadata that constructs
        /// through the parameterless constructor, fills the two properties from
        /// LlmChatCompletionsConfigurationPropInit and serializes through
        /// LlmChatCompletionsConfigurationSerializeHandler. It declares no polymorphism.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration> Create_LlmChatCompletionsConfiguration(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration>
                {
                    // During deserialization this creates an empty instance first; the property
                    // setters then fill it as each JSON member is read.
                    ObjectCreator = static () => new global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LlmChatCompletionsConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = this.LlmChatCompletionsConfigurationSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
                        ()
                        {
                        },
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration>(options, objectInfo);
                // A null NumberHandling leaves number handling to the setting on the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, so metadata supplied by a runtime converter also records this
            // context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns exactly two entries: OutputLimitField at index 0 and UsePromptCacheKey at index
        /// 1. Both are public, non-virtual properties whose values are read by direct property
        /// access and assigned through the __set_ helpers.
        /// </summary>
        private static JsonPropertyInfo[] LlmChatCompletionsConfigurationPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)obj).OutputLimitField,
                Setter = static (obj, value) => __set_LlmChatCompletionsConfiguration_OutputLimitField(((global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OutputLimitField",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration).GetProperty("OutputLimitField", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>(options, info0);

            // The second entry is a nullable bool, so a JSON null or a missing member leaves
            // UsePromptCacheKey as null rather than false.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)obj).UsePromptCacheKey,
                Setter = static (obj, value) => __set_LlmChatCompletionsConfiguration_UsePromptCacheKey(((global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UsePromptCacheKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration).GetProperty("UsePromptCacheKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The array order fixes the order in which this metadata lists the properties.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info1);

            return properties;
        }
        /// <summary>
        /// Writes null for a null configuration; otherwise writes both properties in metadata
        /// order, with null values written as JSON null. The enum goes through the nullable enum
        /// metadata, so a set value is written by the converter that metadata holds.
        /// </summary>
        private void LlmChatCompletionsConfigurationSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_OutputLimitField);
            System.Text.Json.JsonSerializer.Serialize(writer, value.OutputLimitField, NullableLlmChatCompletionsOutputLimitField);
            writer.WritePropertyName(PropName_UsePromptCacheKey);
            System.Text.Json.JsonSerializer.Serialize(writer, value.UsePromptCacheKey, NullableBoolean);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches the metadata for the non-nullable enum the same way as the other lazy properties,
        /// on first read.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField> LlmChatCompletionsOutputLimitField
        {
            get => this._LlmChatCompletionsOutputLimitField ?? (this._LlmChatCompletionsOutputLimitField = (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>)this.Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField)));
        }

        /// <summary>
        /// Builds value metadata around JsonStringEnumConverter, so enum members are read and
        /// written as their names rather than as numbers. The converter passes through
        /// ExpandConverter with the options before it is wrapped.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField> Create_LlmChatCompletionsOutputLimitField(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter instance = ExpandConverter(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>(options, instance);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Metadata for the nullable form, used by the configuration handler for OutputLimitField.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?> NullableLlmChatCompletionsOutputLimitField
        {
            get => this._NullableLlmChatCompletionsOutputLimitField ?? (this._NullableLlmChatCompletionsOutputLimitField = (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>)this.Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?)));
        }

        /// <summary>
        /// Wraps the converter that the options supply for the underlying enum in a nullable
        /// converter, so null is written as JSON null and any other value goes to the enum
        /// converter.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?> Create_NullableLlmChatCompletionsOutputLimitField(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?> instance = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsOutputLimitField?>(options, instance);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Metadata for the authentication base type, fetched once and then kept in its backing
        /// field.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration> LlmCopilotAuthenticationConfiguration
        {
            get => this._LlmCopilotAuthenticationConfiguration ?? (this._LlmCopilotAuthenticationConfiguration = (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration>)this.Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration)));
        }

        /// <summary>
        /// Builds polymorphic metadata keyed on a "type" member. For example,
        /// {"type":"runtime-account"} reads as LlmCopilotRuntimeAccount and "explicit-github-token"
        /// reads as LlmCopilotExplicitGitHubToken. The base has no ObjectCreator and no
        /// SerializeHandler, so the base type is never constructed from JSON and the object is
        /// never written through a direct handler.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration> Create_LlmCopilotAuthenticationConfiguration(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LlmCopilotAuthenticationConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
                        ()
                        {
                            // An unknown "type" value is not ignored and does not fall back to the
                            // base type, which has no creator to fall back to.
                            IgnoreUnrecognizedTypeDiscriminators = false,
                            TypeDiscriminatorPropertyName = "type",
                            UnknownDerivedTypeHandling = global::System.Text.Json.Serialization.JsonUnknownDerivedTypeHandling.FailSerialization,
                            DerivedTypes =
                            {
                                new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotExplicitGitHubToken), "explicit-github-token"),
                                new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotRuntimeAccount), "runtime-account"),
                            },
                        },
                    TypeClassifierFactory = null,
                };

                // Only the two listed subclasses can round-trip; adding a subclass requires a new
                // JsonDerivedType entry with its own discriminator string.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                // JSON members that map to no member of this type cause an error instead of being
                // skipped.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns an empty array: the base declares no serialized members of its own, and the
        /// "type" discriminator is handled by the polymorphism options rather than by a property.
        /// </summary>
        private static JsonPropertyInfo[] LlmCopilotAuthenticationConfigurationPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[0];

            return properties;
        }

        /// <summary>
        /// Caches the metadata for the Copilot configuration after the first read, like the other
        /// lazy properties.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration> LlmCopilotConfiguration
        {
            get => this._LlmCopilotConfiguration ?? (this._LlmCopilotConfiguration = (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration>)this.Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration)));
        }

        /// <summary>
        /// The type is created only through the parameterized creator. Deserialization first
        /// collects Profile and Authentication as constructor-style arguments and then builds the
        /// instance with both values already set.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration> Create_LlmCopilotConfiguration(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration() { Profile = (global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile)args[0], Authentication = (global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration)args[1] },
                    PropertyMetadataInitializer = _ => LlmCopilotConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmCopilotConfigurationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = this.LlmCopilotConfigurationSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
                        ()
                        {
                        },
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                // As with the authentication base, a member that maps to nothing here makes
                // deserialization fail.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Set after either branch, so metadata supplied by a runtime converter also carries
            // this resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
