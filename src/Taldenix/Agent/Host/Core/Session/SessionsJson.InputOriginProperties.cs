/*
 * Supplies System.Text.Json metadata and a direct write path for InputOrigin inside the partial
 * SessionsJson serializer context, plus cached type info for InputOriginKind and
 * InputSubmissionAttempt. InputOriginPropInit describes the ten properties that the serializer
 * uses for reading and for metadata-based writing. InputOriginCtorParamInit lists the six
 * constructor parameters that deserialization passes to the constructor, and the other four
 * properties are assigned through their setters afterwards. InputOriginSerializeHandler writes the
 * same ten properties in the same order straight to a Utf8JsonWriter, handing Sender and Peer to
 * their own handlers. The enum's type info is resolved through Options on first access and kept in
 * a field that the write path reuses.
 */
#nullable disable warnings

using System;
using System.CodeDom.Compiler;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session
{
    internal sealed partial class SessionsJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one JsonPropertyInfo per InputOrigin property against the given options. The
        /// array position of each entry is the order in which the serializer visits properties when
        /// it works from this metadata, and it matches the order InputOriginSerializeHandler
        /// writes.
        /// </summary>
        private static JsonPropertyInfo[] InputOriginPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of entries filled below. Adding a property to
            // InputOrigin means growing this array and adding a matching slot, or the new member
            // is neither read nor written.
            var properties = new JsonPropertyInfo[10];

            // Describes Kind. Converter is null, so the value is handled by the InputOriginKind
            // type info resolved from options. IgnoreCondition is null, so no per-property rule
            // overrides the options-level ignore setting. With JsonPropertyName null, the JSON
            // name comes from PropertyName after any naming policy in options is applied.
            var info0 = new JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Session.InputOriginKind>
            {
                // These flags describe the CLR member: a public, non-virtual instance property.
                // The reflection lookup in AttributeProviderFactory uses the same name and type to
                // find it when attributes are requested.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).Kind,
                Setter = static (obj, value) => __set_InputOrigin_Kind((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Host.Core.Session.InputOriginKind), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Binds the description to these options, so the resulting property info is only valid
            // for the options instance passed in.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Host.Core.Session.InputOriginKind>(options, info0);

            // Describes WorkerId as Nullable<Guid>. The getter boxes the value, so a missing id
            // reaches the serializer as null and is written as JSON null, not as an empty Guid.
            var info1 = new JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).WorkerId,
                Setter = static (obj, value) => __set_InputOrigin_WorkerId((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkerId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("WorkerId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 1 keeps WorkerId directly after Kind in metadata order.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info1);

            // Describes PluginId as a plain string, so null and empty are distinct values on both
            // read and write.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).PluginId,
                Setter = static (obj, value) => __set_InputOrigin_PluginId((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PluginId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("PluginId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 2 holds PluginId.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // Describes MessageId with the same Nullable<Guid> handling as WorkerId.
            var info3 = new JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).MessageId,
                Setter = static (obj, value) => __set_InputOrigin_MessageId((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("MessageId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 3 holds MessageId.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info3);

            // Describes QuestionId, another Nullable<Guid> that is also a constructor parameter.
            var info4 = new JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).QuestionId,
                Setter = static (obj, value) => __set_InputOrigin_QuestionId((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QuestionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("QuestionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 4 holds QuestionId.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info4);

            // Describes Sender as a ConversationOwner. With Converter null, its JSON shape comes
            // from whatever type info options supply for ConversationOwner, not from anything set
            // here.
            var info5 = new JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.ConversationOwner>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).Sender,
                Setter = static (obj, value) => __set_InputOrigin_Sender((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sender",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("Sender", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Sdk.ConversationOwner), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 5 holds Sender, the last property that is also a constructor parameter.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.ConversationOwner>(options, info5);

            // Describes HumanQuestionId. It has no constructor parameter, so on read the value is
            // assigned through this Setter after the object has been constructed.
            var info6 = new JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).HumanQuestionId,
                Setter = static (obj, value) => __set_InputOrigin_HumanQuestionId((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HumanQuestionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("HumanQuestionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 6 holds HumanQuestionId.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info6);

            // Describes InvocationId, a string that is also set after construction, since the
            // constructor list stops at Sender.
            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).InvocationId,
                Setter = static (obj, value) => __set_InputOrigin_InvocationId((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InvocationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("InvocationId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 7 holds InvocationId.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);

            // Describes TargetRunId, a Nullable<Guid> assigned through its setter after
            // construction.
            var info8 = new JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).TargetRunId,
                Setter = static (obj, value) => __set_InputOrigin_TargetRunId((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetRunId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("TargetRunId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 8 holds TargetRunId.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info8);

            // Describes Peer as a PeerMessageView, the nested object the write handler passes to
            // PeerMessageViewSerializeHandler.
            var info9 = new JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Session.PeerMessageView>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj).Peer,
                Setter = static (obj, value) => __set_InputOrigin_Peer((global::Taldenix.Agent.Host.Core.Session.InputOrigin)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Peer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin).GetProperty("Peer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Host.Core.Session.PeerMessageView), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 9 is the last index of the ten-element array.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Host.Core.Session.PeerMessageView>(options, info9);

            // Every slot from 0 to 9 has been filled at this point, so no entry is null.
            return properties;
        }

        /// <summary>
        /// Writes an InputOrigin without going through property metadata. Each name is emitted with
        /// WritePropertyName or WriteString, and the value comes from the matching type info or
        /// nested handler.
        /// </summary>
        private void InputOriginSerializeHandler(Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Session.InputOrigin value)
        {
            // A null InputOrigin becomes a JSON null literal instead of an object. The early
            // return keeps the property reads below from dereferencing null.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // All ten names are written unconditionally, with no check for null values. For
            // example, an origin with only Kind and PluginId "p1" set comes out as
            // {"Kind":…,"WorkerId":null,"PluginId":"p1","MessageId":null,"QuestionId":null,"Sender":…,"HumanQuestionId":null,"InvocationId":null,"TargetRunId":null,"Peer":…}.
            writer.WriteStartObject();
            // A property name must come before each value written by a serializer call or handler,
            // because those calls emit only the value.
            writer.WritePropertyName(PropName_Kind);
            // Goes through the cached InputOriginKind type info, so a converter for the enum
            // registered in options decides whether Kind is written as a number or as text.
            System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, this.InputOriginKind);
            writer.WritePropertyName(PropName_WorkerId);
            // The Nullable<Guid> type info writes null for a missing id and the Guid otherwise.
            System.Text.Json.JsonSerializer.Serialize(writer, value.WorkerId, NullableGuid);
            // WriteString emits the name and the value together; a null PluginId is written as
            // JSON null by Utf8JsonWriter.
            writer.WriteString(PropName_PluginId, value.PluginId);
            writer.WritePropertyName(PropName_MessageId);
            System.Text.Json.JsonSerializer.Serialize(writer, value.MessageId, NullableGuid);
            writer.WritePropertyName(PropName_QuestionId);
            System.Text.Json.JsonSerializer.Serialize(writer, value.QuestionId, NullableGuid);
            writer.WritePropertyName(PropName_Sender);
            // Sender is written by calling its handler directly rather than JsonSerializer, so its
            // output depends on ConversationOwnerSerializeHandler, including how it treats a null
            // Sender.
            ConversationOwnerSerializeHandler(writer, value.Sender);
            writer.WritePropertyName(PropName_HumanQuestionId);
            System.Text.Json.JsonSerializer.Serialize(writer, value.HumanQuestionId, NullableGuid);
            // InvocationId uses the same combined name-and-string write as PluginId.
            writer.WriteString(PropName_InvocationId, value.InvocationId);
            writer.WritePropertyName(PropName_TargetRunId);
            System.Text.Json.JsonSerializer.Serialize(writer, value.TargetRunId, NullableGuid);
            writer.WritePropertyName(PropName_Peer);
            // Peer is written by its own handler after the name, mirroring the Sender step.
            PeerMessageViewSerializeHandler(writer, value.Peer);
            // Closes the object opened at the start. It pairs with WriteStartObject only on the
            // non-null path.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the constructor parameters that deserialization fills. Names tie JSON properties
        /// to parameters, and Position must match the parameter order of the InputOrigin
        /// constructor the serializer calls. Only the first six properties appear here, so the
        /// remaining four rely on their setters.
        /// </summary>
        private static JsonParameterInfoValues[] InputOriginCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Kind is the only parameter with no default value and the only one marked
                // non-nullable. Every other parameter defaults to null when its property is absent
                // from the JSON.
                Name = "Kind",
                ParameterType = typeof(global::Taldenix.Agent.Host.Core.Session.InputOriginKind),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "WorkerId",
                ParameterType = typeof(global::System.Nullable<global::System.Guid>),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "PluginId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "MessageId",
                ParameterType = typeof(global::System.Nullable<global::System.Guid>),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "QuestionId",
                ParameterType = typeof(global::System.Nullable<global::System.Guid>),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Sender",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.ConversationOwner),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        /// <summary>
        /// Resolves the enum's type info through Options on first access and caches it in the
        /// backing field. Later reads, including each InputOrigin write, reuse that instance.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.InputOriginKind> InputOriginKind
        {
            // The cast is needed because GetTypeInfo returns the non-generic JsonTypeInfo. It
            // holds only if options resolve this enum to a JsonTypeInfo of the same generic type.
            get => _InputOriginKind ??= (JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.InputOriginKind>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Session.InputOriginKind));
        }

        /// <summary>
        /// Creates the enum's type info for the given options, preferring a converter supplied at
        /// runtime over the built-in enum handling.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.InputOriginKind> Create_InputOriginKind(JsonSerializerOptions options)
        {
            // Looks for a converter for InputOriginKind registered in options. When one is found,
            // its type info is used as it stands and the default below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Session.InputOriginKind>(options, out JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.InputOriginKind> jsonTypeInfo))
            {
                // Falls back to the library's enum converter. By default it writes the underlying
                // numeric value unless options configure otherwise.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Taldenix.Agent.Host.Core.Session.InputOriginKind>(options, JsonMetadataServices.GetEnumConverter<global::Taldenix.Agent.Host.Core.Session.InputOriginKind>(options));
            }
            // Marks this context as the resolver that produced the type info, on both the
            // custom-converter path and the default path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Uses the same lazy lookup as InputOriginKind for InputSubmissionAttempt.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt> InputSubmissionAttempt
        {
            // The first access resolves through Options and stores the result. Later accesses
            // return the stored instance without another lookup.
            get => _InputSubmissionAttempt ??= (JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt));
        }
    }
}
