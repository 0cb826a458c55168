/*
 * Describes to System.Text.Json how to read and write StoredPromptInput, and writes it out in a
 * fixed field order. Create_StoredPromptInput first lets a converter registered in the options
 * take over. Otherwise it builds object metadata that reads through the nine-argument constructor,
 * gets property metadata lazily from StoredPromptInputPropInit, and writes through
 * StoredPromptInputSerializeHandler. The writer takes JSON names from the PropName_ members and
 * passes nested values to sibling handlers of SessionsJson. ActivitySequence has a property entry
 * but no constructor argument, so when reading it is applied through its setter after
 * construction.
 */
namespace Taldenix.Agent.Host.Core.Session
{
    internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the type info for StoredPromptInput under the given options. It uses either the
        /// converter-backed info from the options or the metadata assembled below, and on both
        /// paths it marks this context as the originating resolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.StoredPromptInput> Create_StoredPromptInput(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options hold a converter for StoredPromptInput, this yields type info built
            // around it and skips the whole metadata block. Only OriginatingResolver is still set
            // on that path.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Session.StoredPromptInput>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.StoredPromptInput> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless construction path and every
                // read goes through the parameterized creator below.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Session.StoredPromptInput> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new global::Taldenix.Agent.Host.Core.Session.StoredPromptInput(
                        (global::System.Guid)args[0],
                        (global::Taldenix.Agent.Sdk.ConversationOwner)args[1],
                        (long)args[2],
                        (global::Taldenix.Agent.Sdk.PromptInput)args[3],
                        (global::Taldenix.Agent.Host.Core.Session.InputOrigin)args[4],
                        (global::Taldenix.Agent.Host.Core.Inference.InferencePayload)args[5],
                        (global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt>)args[6],
                        (bool)args[7],
                        (string)args[8]),
                    PropertyMetadataInitializer = _ => StoredPromptInputPropInit(options),
                    ConstructorParameterMetadataInitializer = StoredPromptInputCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::System.Guid), typeof(global::Taldenix.Agent.Sdk.ConversationOwner), typeof(long), typeof(global::Taldenix.Agent.Sdk.PromptInput), typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin), typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload), typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt>), typeof(bool), typeof(string) }, parameterModifiers: null),
                    SerializeHandler = StoredPromptInputSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
    
                // Combines the creator, initializers and handler into the final type info for
                // these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Host.Core.Session.StoredPromptInput>(options, objectInfo);
                // A null NumberHandling means the type keeps whatever number handling the options
                // specify instead of overriding it.
                jsonTypeInfo.NumberHandling = null;
            }
    
            // Set on both the converter path and the metadata path, so any type info handed out
            // here reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds one metadata entry per serializable property, with index order matching the order
        /// the writer below uses.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] StoredPromptInputPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length of 10 must equal the number of entries filled in below. Adding a
            // property means raising it and adding another index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];
    
            // Converter null lets the Guid converter come from the options. JsonPropertyName null
            // means there is no explicit rename, so the JSON name is derived from PropertyName and
            // any naming policy.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).Id,
                Setter = static (obj, value) => __set_StoredPromptInput_Id((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
    
            // Owner is typed ConversationOwner and depends on that type's own metadata in the
            // options for its nested shape.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.ConversationOwner>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).Owner,
                Setter = static (obj, value) => __set_StoredPromptInput_Owner((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Owner",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("Owner", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Agent.Sdk.ConversationOwner), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Marks Owner as non-nullable on both read and write. When the options respect
            // nullable annotations, a null Owner raises an error instead of being written or read
            // as null.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
    
            // Sequence is a long value type, so it needs no nullability flags. A missing or null
            // JSON value cannot be stored in it as null.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).Sequence,
                Setter = static (obj, value) => __set_StoredPromptInput_Sequence((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sequence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("Sequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
    
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.PromptInput>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).Input,
                Setter = static (obj, value) => __set_StoredPromptInput_Input((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Input",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("Input", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Agent.Sdk.PromptInput), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Input is non-nullable in both directions, on the same terms as Owner.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
    
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Session.InputOrigin>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).Origin,
                Setter = static (obj, value) => __set_StoredPromptInput_Origin((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Origin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("Origin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // Origin carries the same non-nullable flags. InputOrigin is a type of its own, and
            // its handler decides the JSON form.
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
    
            // OmittedAttachments gets no nullability flags, unlike Owner, Input, Origin and
            // Attempts, so a null value passes through under any annotation setting.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Inference.InferencePayload>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).OmittedAttachments,
                Setter = static (obj, value) => __set_StoredPromptInput_OmittedAttachments((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OmittedAttachments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("OmittedAttachments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
    
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).Attempts,
                Setter = static (obj, value) => __set_StoredPromptInput_Attempts((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Attempts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("Attempts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            // Attempts is non-nullable in both directions. An empty list is still allowed; only a
            // null list is rejected when annotations are respected.
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
    
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).Discarded,
                Setter = static (obj, value) => __set_StoredPromptInput_Discarded((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Discarded",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("Discarded", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
    
            // Diagnostic has no nullability flags, so a null string is accepted on read and
            // written as a JSON null.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).Diagnostic,
                Setter = static (obj, value) => __set_StoredPromptInput_Diagnostic((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Diagnostic",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("Diagnostic", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
    
            // ActivitySequence is a long? and is the only entry with no matching constructor
            // argument. After the object is constructed from args 0 through 8, a value in the JSON
            // reaches it through the setter.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj).ActivitySequence,
                Setter = static (obj, value) => __set_StoredPromptInput_ActivitySequence((global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ActivitySequence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput).GetProperty("ActivitySequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
    
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
    
            return properties;
        }
    
        /// <summary>
        /// Writes one StoredPromptInput as a JSON object. It always emits all ten properties in
        /// declaration order, including null ones, and hands nested types to their own handlers in
        /// this context.
        /// </summary>
        private void StoredPromptInputSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Session.StoredPromptInput? value)
        {
            // A null instance becomes a bare JSON null with no object wrapper, and the method
            // returns before any property is written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            // Opens the object that is closed at the end. Every property below has to be written
            // between these two calls to keep the writer balanced.
            writer.WriteStartObject();
            // Utf8JsonWriter writes a Guid in the hyphenated 36-character form, so Id appears as a
            // quoted string rather than as raw bytes.
            writer.WriteString(PropName_Id, value.Id);
    
            // The name is written first, and the nested handler then writes only the value, so it
            // must emit exactly one JSON value.
            writer.WritePropertyName(PropName_Owner);
            this.ConversationOwnerSerializeHandler(writer, value.Owner);
    
            // Sequence is written as a JSON number. Values above 2^53, such as 9007199254740993,
            // stay exact in the text but may lose precision in readers that parse numbers as
            // doubles.
            writer.WriteNumber(PropName_Sequence, value.Sequence);
    
            writer.WritePropertyName(PropName_Input);
            // Input is handed to its own handler without a null check here. The non-nullable flag
            // on this property only takes effect in the metadata-driven path, not in this direct
            // call.
            this.PromptInputSerializeHandler(writer, value.Input);
    
            writer.WritePropertyName(PropName_Origin);
            this.InputOriginSerializeHandler(writer, value.Origin);
    
            writer.WritePropertyName(PropName_OmittedAttachments);
            // OmittedAttachments may be null, and it is passed through as is, so the
            // InferencePayload handler decides how a null is written.
            this.InferencePayloadSerializeHandler(writer, value.OmittedAttachments);
    
            writer.WritePropertyName(PropName_Attempts);
            // The list handler writes the JSON array for Attempts; for an empty list that is [].
            this.IReadOnlyListInputSubmissionAttemptSerializeHandler(writer, value.Attempts);
    
            writer.WriteBoolean(PropName_Discarded, value.Discarded);
            // The string overload of WriteString emits a JSON null when Diagnostic is null, so the
            // property is present either way.
            writer.WriteString(PropName_Diagnostic, value.Diagnostic);
    
            writer.WritePropertyName(PropName_ActivitySequence);
            // Goes through the serializer with the NullableInt64 type info, so the output is null
            // when ActivitySequence has no value and a plain number otherwise, for example 42.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ActivitySequence, NullableInt64);
            // Closes the object opened at the start. The output therefore always carries the ten
            // names in the same order: Id, Owner, Sequence, Input, Origin, OmittedAttachments,
            // Attempts, Discarded, Diagnostic, ActivitySequence.
            writer.WriteEndObject();
        }
    }
}
