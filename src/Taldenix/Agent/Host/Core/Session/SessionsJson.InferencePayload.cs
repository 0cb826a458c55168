#nullable enable annotations

#pragma warning disable CS0162 // Unreachable code (can occur with optimized serialization paths)
#pragma warning disable CS0219 // Variable assigned but never used (can occur with certain configurations)
#pragma warning disable CS1591 // Ignore missing documentation warnings for auto-generated code
#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8602 // Dereference of a possibly null reference
#pragma warning disable CS8603 // Possible null reference return
#pragma warning disable CS8604 // Possible null reference argument for parameter
#pragma warning disable CS8618 // Non-nullable field/property may be uninitialized

#region Dependencies

using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.LLM;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#endregion

#region Source-Generation Context

namespace Taldenix.Agent.Host.Core.Session
{


    /// <summary>
    /// Provides JsonTypeInfo for all the types required to participate in serialization-related operations for the provided types in the 'SessionsJson' set.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    [JsonSourceGenerationOptions(Converters = [typeof(global::Taldenix.Agent.Host.Core.Agent.RuntimePolicyJsonConverter)])]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionManager.RosterData))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Projects.Project[]))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionsNavigation))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionDisplayHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionConfigurationHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionResourcesHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionProviderHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionPreparedProviderHandoff))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Agent.NativeResource[]))]
    [JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy))]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
    [JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel?), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
    internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
                                // Writes a fingerprint as one JSON object with its thirteen
                                // members in a fixed order, calling the writer directly instead of
                                // going through per-property metadata, so the output order is the
                                // order of these statements.
                                private void AgentSessionFingerprintSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Agent.AgentSessionFingerprint? value)
        {
            // A null fingerprint becomes the JSON literal null rather than an empty object, and
            // nothing else is written for it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every member is always written, even when its value is null or default, so the
            // object always carries the same set of keys.
            writer.WriteStartObject();

            // Utf8JsonWriter.WriteString writes the JSON null literal when the string is null, so
            // a null identifier still produces its key rather than being dropped.
            writer.WriteString(PropName_ConnectionId, value.ConnectionId);
            writer.WriteString(PropName_ProviderId, value.ProviderId);
            writer.WriteString(PropName_ModelId, value.ModelId);
            writer.WriteString(PropName_Instructions, value.Instructions);
            // Nullable enum members are written in two steps: the property name first, then
            // JsonSerializer writes the value through the nullable type info, which emits either
            // the enum value or null.
            writer.WritePropertyName(PropName_RuntimePolicy);
            global::System.Text.Json.JsonSerializer.Serialize<global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind?>(writer, value.RuntimePolicy, NullableLlmAgentRuntimePolicyKind);
            writer.WritePropertyName(PropName_SandboxLevel);
            // SandboxLevel uses the same two-step pattern with its own nullable type info, so an
            // unset level is written as null instead of being left out.
            global::System.Text.Json.JsonSerializer.Serialize<global::Taldenix.Agent.Sdk.CommandSandboxLevel?>(writer, value.SandboxLevel, NullableCommandSandboxLevel);
            // Booleans go straight to WriteBoolean because they cannot be null, giving true or
            // false with no type info lookup.
            writer.WriteBoolean(PropName_NetworkAllowed, value.NetworkAllowed);
            // WritableRoots and Tools are plain strings here, so whatever text the fingerprint
            // holds is written as a single JSON string and not as an array.
            writer.WriteString(PropName_WritableRoots, value.WritableRoots);
            writer.WriteString(PropName_Tools, value.Tools);
            writer.WriteString(PropName_ContextPolicy, value.ContextPolicy);
            // MaxToolRounds is an int? written through NullableInt32, so a limit of 5 becomes the
            // number 5 while no limit becomes null instead of 0.
            writer.WritePropertyName(PropName_MaxToolRounds);
            global::System.Text.Json.JsonSerializer.Serialize<int?>(writer, value.MaxToolRounds, NullableInt32);
            writer.WriteBoolean(PropName_AllowRuntimeBackgroundWork, value.AllowRuntimeBackgroundWork);
            writer.WriteString(PropName_Rules, value.Rules);

            // Closing the object here balances the WriteStartObject above; every path that opens
            // the object reaches this line.
            writer.WriteEndObject();
        }

        // Describes the thirteen constructor parameters a reader must collect before the
        // fingerprint can be built, indexed by Position from 0 to 12.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentSessionFingerprintCtorParamInit() => [
            new()
            {
                // Positions follow the constructor's argument order; Instructions, RuntimePolicy,
                // SandboxLevel, ContextPolicy and MaxToolRounds are marked nullable, while the
                // identifiers, WritableRoots, Tools, Rules and the two booleans are not, and no
                // parameter declares a default value.
                Name = "ConnectionId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "ProviderId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "ModelId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Instructions",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },
            new()
            {
                Name = "RuntimePolicy",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind?),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },
            new()
            {
                Name = "SandboxLevel",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.CommandSandboxLevel?),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },
            new()
            {
                Name = "NetworkAllowed",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "WritableRoots",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Tools",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "ContextPolicy",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },
            new()
            {
                Name = "MaxToolRounds",
                ParameterType = typeof(int?),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },
            new()
            {
                Name = "AllowRuntimeBackgroundWork",
                ParameterType = typeof(bool),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Rules",
                ParameterType = typeof(string),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
    ];
                // Callers use this property to get the payload's contract; the first read asks
                // Options for it and stores the result in the backing field, and later reads
                // return that stored instance.
                public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayload> InferencePayload
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayload>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload));
        }

        // Builds the payload contract from the options it is given, and is the point where this
        // context's constructor, property and write metadata are bound together.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayload> Create_InferencePayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a custom converter for the payload, the helper returns a
            // contract that wraps that converter and the metadata below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Inference.InferencePayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayload>? jsonTypeInfo))
            {
                // ObjectCreator stays null because reading goes through the two-argument
                // constructor, so a payload is only created after both Format and Content have
                // been collected.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Inference.InferencePayload>
                {
                    // The args array is indexed by the Position values from
                    // InferencePayloadCtorParamInit, so args[0] must hold the format and args[1]
                    // the content; reordering one without the other makes these casts fail.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Host.Core.Inference.InferencePayload((global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat)args[0], (global::System.ReadOnlyMemory<byte>)args[1]),
                    PropertyMetadataInitializer = _ => InferencePayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = InferencePayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat), typeof(global::System.ReadOnlyMemory<byte>)], null),
                    SerializeHandler = InferencePayloadSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                // CreateObjectInfo combines the options with the values above into the final
                // contract used for both reading and writing.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayload>(options, objectInfo);
                // A null NumberHandling leaves number handling to whatever the options specify
                // instead of overriding it for this type.
                jsonTypeInfo.NumberHandling = null;

            }
            // OriginatingResolver is set on both branches, including the converter branch, so the
            // contract records this context as its source no matter how it was built.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Lists the payload's two serializable properties in the order Format then Content; this
        // order matches the write handler and the constructor positions.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] InferencePayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];


            // Converter is null, so the format's contract is looked up through the options, which
            // lets InferencePayloadFormat's own metadata handle the nested object.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Inference.InferencePayload)obj).Format,
                Setter = static (obj, value) => __set_InferencePayload_Format((global::Taldenix.Agent.Host.Core.Inference.InferencePayload)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Format",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload).GetProperty("Format", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat), [], null),
            };
            // The nullability flags apply once the property info exists; setting both to false
            // means that, when the options enforce nullable annotations, a null Format is rejected
            // on read and on write.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Content is a ReadOnlyMemory<byte>, a struct, so it gets no nullability flags;
            // System.Text.Json writes such memory as a Base64 string, so the bytes 1, 2, 3 appear
            // as AQID.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.ReadOnlyMemory<byte>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Inference.InferencePayload)obj).Content,
                Setter = static (obj, value) => __set_InferencePayload_Content((global::Taldenix.Agent.Host.Core.Inference.InferencePayload)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Content",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload).GetProperty("Content", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.ReadOnlyMemory<byte>), [], null),
            };
            // Only Format gets the nullability settings because Content cannot hold null.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // The array has exactly two slots, filled at indexes 0 and 1; adding a property means
            // enlarging it and adding a matching constructor parameter.
            return properties;
        }

        // Writes a payload as an object holding the nested format object and then the content; a
        // payload whose format has Version 2 and whose content is the bytes 1, 2, 3 becomes an
        // object holding a nested object with the kind string and the number 2, followed by the
        // string AQID.
        private void InferencePayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Inference.InferencePayload? value)
        {
            // A null payload is written as JSON null, matching how the other handlers here treat
            // null.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Format);
            // The format is written by calling its handler directly instead of JsonSerializer, so
            // it is always a nested object and a null format would come out as null.
            InferencePayloadFormatSerializeHandler(writer, value.Format);
            writer.WritePropertyName(PropName_Content);
            // Content goes through JsonSerializer with the ReadOnlyMemoryByte type info, which
            // produces the Base64 string described above.
            global::System.Text.Json.JsonSerializer.Serialize<global::System.ReadOnlyMemory<byte>>(writer, value.Content, ReadOnlyMemoryByte);

            writer.WriteEndObject();
        }

        // Lists the payload constructor parameters in the positions the parameterized creator
        // casts from; both are non-nullable and neither has a default value.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] InferencePayloadCtorParamInit() => [
            new()
            {
                // Format at position 0 and Content at position 1 must keep these positions for as
                // long as the creator reads args[0] and args[1].
                Name = "Format",
                ParameterType = typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Content",
                ParameterType = typeof(global::System.ReadOnlyMemory<byte>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
    ];
        // Same lazy pattern as the payload property: the format's contract is fetched from Options
        // on first read and then reused from the backing field.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat> InferencePayloadFormat
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat));
        }

        // Builds the format contract; it mirrors Create_InferencePayload but binds a constructor
        // taking a string and an int.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat> Create_InferencePayloadFormat(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A custom converter registered in the options for the format replaces all the
            // metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat>
                {
                    // args[0] is cast to string for Kind and args[1] to int for Version, following
                    // the positions in InferencePayloadFormatCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat((string)args[0], (int)args[1]),
                    PropertyMetadataInitializer = _ => InferencePayloadFormatPropInit(options),
                    ConstructorParameterMetadataInitializer = InferencePayloadFormatCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(int)], null),
                    SerializeHandler = InferencePayloadFormatSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                // The finished contract is used both when the format is read as a top-level value
                // and when it is read nested inside a payload.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            // As with the payload, the resolver is recorded on both branches.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Describes the format's two properties, Kind then Version, in the same order the write
        // handler uses.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] InferencePayloadFormatPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];


            // Kind is a string read through its getter and assigned through
            // __set_InferencePayloadFormat_Kind, since construction is the only other place it is
            // set.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat)obj).Kind,
                Setter = static (obj, value) => __set_InferencePayloadFormat_Kind((global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat).GetProperty("Kind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), [], null),
            };
            // Kind is marked non-nullable for both get and set, so options that enforce nullable
            // annotations reject a null Kind.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Version is an int, so it gets no nullability flags and, with no number handling
            // override, follows whatever the options specify.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat)obj).Version,
                Setter = static (obj, value) => __set_InferencePayloadFormat_Version((global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat).GetProperty("Version", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), [], null),
            };
            // Version is stored as the second and last slot of the two-element array.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        // Writes the format as an object with the kind string followed by the version number; a
        // format with Version 3 emits the number 3, not a string.
        private void InferencePayloadFormatSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat? value)
        {
            // A null format writes JSON null, which is also what a payload's handler emits for a
            // missing format.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString emits the JSON null literal if Kind is null, even though the metadata
            // marks Kind as non-nullable.
            writer.WriteString(PropName_Kind, value.Kind);
            // WriteNumber writes the int as a bare JSON number, with no quoting and no number
            // handling settings applied.
            writer.WriteNumber(PropName_Version, value.Version);

            writer.WriteEndObject();
        }

        // Lists the format's constructor parameters: Kind at position 0 and Version at position 1,
        // both non-nullable with no defaults, and these positions must match the casts in the
        // format's creator.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] InferencePayloadFormatCtorParamInit() => [
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Version",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
    ];
        // Exposes the deny-rule contract through the same pattern: the first read fetches it from
        // Options and later reads return the value stored in the backing field.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Permissions.DenyRule> DenyRule
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Permissions.DenyRule>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Permissions.DenyRule));
        }
    }
}

#endregion
