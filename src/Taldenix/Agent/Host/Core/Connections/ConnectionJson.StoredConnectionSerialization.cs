/*
 * Writes StoredConnection and TensorEngineRecord values as JSON through a Utf8JsonWriter, and
 * supplies the System.Text.Json metadata that the serializer needs to read them back: constructor
 * parameters, property getters and setters, and object factories. StoredConnectionSerializeHandler
 * writes a fixed set of members on every call and adds each optional member only when it is
 * non-null. Nested values go either to sibling handlers on this same context or through
 * JsonSerializer.Serialize with one of the context's type-info properties. The Create_ methods
 * build a JsonTypeInfo unless the options already supply a custom converter for that type, and
 * either way they mark this context as the originating resolver. The public type-info properties
 * resolve through Options.GetTypeInfo on first access and cache the result in a backing field.
 */
#pragma warning disable CS8669

namespace Taldenix.Agent.Host.Core.Connections
{
    internal sealed partial class ConnectionJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Emits one JSON object whose key order is the order of the write calls below, with names
        /// taken from the PropName_ fields. The members written without a guard appear on every
        /// call. Utf8JsonWriter.WriteString writes a JSON null for a null string, so a null Id or
        /// Endpoint still yields its key, with null as the value.
        /// </summary>
        private void StoredConnectionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Connections.StoredConnection? value)
        {
            // A null connection becomes the JSON literal null rather than an empty object, and the
            // method returns before WriteStartObject. This keeps the writer balanced when the
            // connection is nested inside another value.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_DisplayName, value.DisplayName);
            writer.WriteString(PropName_ProviderId, value.ProviderId);
            writer.WritePropertyName(PropName_Transport);
            // Transport goes through JsonSerializer with the LlmTransport type info, so its JSON
            // form comes from whatever converter that metadata carries rather than from an inline
            // write here.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Transport, LlmTransport);
            writer.WriteString(PropName_Endpoint, value.Endpoint);
            writer.WritePropertyName(PropName_CapabilityOverrides);
            // CapabilityOverrides has no null guard. Its key is always written, and the nested
            // handler emits null itself when the value is null.
            LlmCapabilityOverridesSerializeHandler(writer, value.CapabilityOverrides);
            // Each optional member below writes its property name only inside its null check. A
            // null member therefore drops the key entirely instead of producing "key": null. For
            // example, a connection with Vertex null and Azure set has an "Azure" key and no
            // "Vertex" key.
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides>? valueschemaModelCapabilityOverridesValue = value.ModelCapabilityOverrides;
            if (valueschemaModelCapabilityOverridesValue is not null)
            {
                writer.WritePropertyName(PropName_ModelCapabilityOverrides);
                IReadOnlyDictionaryStringLlmCapabilityOverridesSerializeHandler(writer, valueschemaModelCapabilityOverridesValue);
            }
            // LearnedContextLimits and LearnedContextLimitTimes are checked separately. Either one
            // can be present without the other, and nothing here checks that their keys match.
            global::System.Collections.Generic.IReadOnlyDictionary<string, long>? valueschemaLearnedContextLimitsValue = value.LearnedContextLimits;
            if (valueschemaLearnedContextLimitsValue is not null)
            {
                writer.WritePropertyName(PropName_LearnedContextLimits);
                IReadOnlyDictionaryStringInt64SerializeHandler(writer, valueschemaLearnedContextLimitsValue);
            }
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.DateTimeOffset>? valueschemaLearnedContextLimitTimesValue = value.LearnedContextLimitTimes;
            if (valueschemaLearnedContextLimitTimesValue is not null)
            {
                writer.WritePropertyName(PropName_LearnedContextLimitTimes);
                IReadOnlyDictionaryStringDateTimeOffsetSerializeHandler(writer, valueschemaLearnedContextLimitTimesValue);
            }
            // RememberedAccountUsage is written through JsonSerializer with the
            // LlmAccountUsageSnapshot type info rather than through a dedicated handler in this
            // file.
            global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageSnapshot? valueschemaRememberedAccountUsageValue = value.RememberedAccountUsage;
            if (valueschemaRememberedAccountUsageValue is not null)
            {
                writer.WritePropertyName(PropName_RememberedAccountUsage);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueschemaRememberedAccountUsageValue, LlmAccountUsageSnapshot);
            }
            // The provider-specific blocks (Vertex, Xai, Azure, Acp, Copilot, ChatCompletions) are
            // each optional and independent. Any combination of them that is non-null is written,
            // and this method enforces no exclusivity between them.
            global::Taldenix.Inference.Connect.LLM.LlmVertexConfiguration? valueschemaVertexValue = value.Vertex;
            if (valueschemaVertexValue is not null)
            {
                writer.WritePropertyName(PropName_Vertex);
                LlmVertexConfigurationSerializeHandler(writer, valueschemaVertexValue);
            }
            global::Taldenix.Inference.Connect.LLM.XaiConnectionOptions? valueschemaXaiValue = value.Xai;
            if (valueschemaXaiValue is not null)
            {
                writer.WritePropertyName(PropName_Xai);
                XaiConnectionOptionsSerializeHandler(writer, valueschemaXaiValue);
            }
            global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration? valueschemaAzureValue = value.Azure;
            if (valueschemaAzureValue is not null)
            {
                writer.WritePropertyName(PropName_Azure);
                LlmAzureConfigurationSerializeHandler(writer, valueschemaAzureValue);
            }
            global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration? valueschemaAcpValue = value.Acp;
            if (valueschemaAcpValue is not null)
            {
                writer.WritePropertyName(PropName_Acp);
                LlmAcpConfigurationSerializeHandler(writer, valueschemaAcpValue);
            }
            global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration? valueschemaCopilotValue = value.Copilot;
            if (valueschemaCopilotValue is not null)
            {
                writer.WritePropertyName(PropName_Copilot);
                LlmCopilotConfigurationSerializeHandler(writer, valueschemaCopilotValue);
            }
            global::Taldenix.Inference.Connect.LLM.LlmChatCompletionsConfiguration? valueschemaChatCompletionsValue = value.ChatCompletions;
            if (valueschemaChatCompletionsValue is not null)
            {
                writer.WritePropertyName(PropName_ChatCompletions);
                LlmChatCompletionsConfigurationSerializeHandler(writer, valueschemaChatCompletionsValue);
            }
            // TensorEngine is always written. A null record becomes a JSON null through
            // TensorEngineRecordSerializeHandler.
            writer.WritePropertyName(PropName_TensorEngine);
            TensorEngineRecordSerializeHandler(writer, value.TensorEngine);
            // MaximumConcurrentWorkers is written directly as a JSON number by this call.
            writer.WriteNumber(PropName_MaximumConcurrentWorkers, value.MaximumConcurrentWorkers);
            writer.WriteString(PropName_ModelId, value.ModelId);
            // Version is written last, and WriteEndObject then closes the object opened at the
            // start. Moving a write changes the key order of the output but not the set of keys.
            writer.WriteString(PropName_Version, value.Version);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists six StoredConnection members (Id, DisplayName, ProviderId, Transport, Endpoint,
        /// Version) with IsMemberInitializer set. These are matched by name from the JSON and
        /// placed into the creator's argument array at their Position, then assigned as members
        /// rather than passed as constructor arguments. All six are marked non-nullable.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] StoredConnectionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ProviderId",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Transport",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmTransport),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Endpoint",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Version sits at Position 5 even though the writer emits it last. Positions index
                // the creator's argument array and follow this list, while the JSON keys are
                // matched by name in any order.
                Name = "Version",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord> TensorEngineRecord
            => _TensorEngineRecord ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord));

        /// <summary>
        /// Builds the contract for TensorEngineRecord. If the options carry a custom converter for
        /// the type, TryGetTypeInfoForRuntimeCustomConverter returns that type info and the object
        /// metadata below is skipped. Otherwise an object contract is created that constructs the
        /// record from its two JsonElement arguments.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord> Create_TensorEngineRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord>
                {
                    // With ObjectCreator null there is no parameterless path, so reading always
                    // goes through the two-argument constructor lambda below.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord(((global::System.Text.Json.JsonElement)args[0]), ((global::System.Text.Json.JsonElement)args[1])),
                    PropertyMetadataInitializer = _ => TensorEngineRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = TensorEngineRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(global::System.Text.Json.JsonElement), typeof(global::System.Text.Json.JsonElement)], modifiers: null),
                    SerializeHandler = TensorEngineRecordSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves number handling to the options rather than setting
                // it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs on both branches, so a type info obtained from a custom converter is also tied
            // to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds two property descriptors for TensorEngineRecord, both of type JsonElement, stored
        /// in the array in the order Configuration then Definition. Each getter casts the object
        /// and reads the property, and each setter goes through the matching __set_ helper. With
        /// Converter null, the JsonElement converter is taken from the options.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TensorEngineRecordPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord)obj).Configuration,
                Setter = static (obj, value) => __set_TensorEngineRecord_Configuration(((global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Configuration",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord).GetProperty("Configuration", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Text.Json.JsonElement), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord)obj).Definition,
                Setter = static (obj, value) => __set_TensorEngineRecord_Definition(((global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord)obj), value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Definition",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord).GetProperty("Definition", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Text.Json.JsonElement), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            return properties;
        }

        /// <summary>
        /// Writes a TensorEngineRecord as an object with Configuration and Definition keys. Each
        /// value goes through JsonSerializer with the JsonElement type info, so the element's own
        /// JSON content becomes the property value. A null record writes null and returns before
        /// any object is opened.
        /// </summary>
        private void TensorEngineRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Connections.TensorEngineRecord? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Configuration);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Configuration, JsonElement);
            writer.WritePropertyName(PropName_Definition);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Definition, JsonElement);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Unlike StoredConnection's list, these two entries are not member initializers: they are
        /// real constructor parameters. Neither has a default value, and both are typed JsonElement
        /// with IsNullable false.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TensorEngineRecordCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Configuration",
                ParameterType = typeof(global::System.Text.Json.JsonElement),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Definition",
                ParameterType = typeof(global::System.Text.Json.JsonElement),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation> LlmAccountUsageObservation
            => _LlmAccountUsageObservation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation));

        /// <summary>
        /// Builds the contract for LlmAccountUsageObservation the same way as
        /// Create_TensorEngineRecord. If the options provide a custom converter, it takes
        /// precedence over the object metadata assembled here.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation> Create_LlmAccountUsageObservation(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation>
                {
                    // ObjectCreator is null even though the type has a parameterless constructor.
                    // Creation instead runs through the lambda below, which builds the object and
                    // assigns ObservedAt from args[0] (unboxed to DateTimeOffset) and Source from
                    // args[1] (cast to string) in one initializer. The argument indices must line
                    // up with the positions given in LlmAccountUsageObservationCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation() { ObservedAt = ((global::System.DateTimeOffset)args[0]), Source = ((string)args[1]) },
                    PropertyMetadataInitializer = _ => LlmAccountUsageObservationPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAccountUsageObservationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.Inference.LlmAccountUsageObservation).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, as in Create_TensorEngineRecord, so the returned type info
            // always reports this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
