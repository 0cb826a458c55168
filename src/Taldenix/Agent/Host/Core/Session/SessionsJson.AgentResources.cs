/*
 * Supplies System.Text.Json metadata and write routines for agent resource records and their
 * nested support and usage objects. These live in a serializer context that also lists session,
 * project, navigation, handoff and SDK inference types as roots. Writing an LlmAgentResource goes
 * through LlmAgentResourceSerializeHandler, which streams every property in a fixed order and
 * passes the nested Usage and Support objects to their own handlers on the same writer. For
 * reading, each Create_ method first defers to a converter registered at run time in the options.
 * Otherwise it builds object info whose constructor delegate, constructor parameter list and
 * property list must agree position by position. The public type-info properties resolve through
 * Options on first use and cache the result in a backing field.
 */
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS1591
#pragma warning disable CS8600
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8604
#pragma warning disable CS8605
#pragma warning disable CS8618
#pragma warning disable CS8619
#pragma warning disable CS8620
#pragma warning disable CS8632
#pragma warning disable CS8633
#pragma warning disable CS8766
#pragma warning disable CS8767
#pragma warning disable CS9113

namespace Taldenix.Agent.Host.Core.Session
{
    using global::System;
    using global::System.Buffers;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;
    using global::System.Text;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    
    // The options attribute registers RuntimePolicyJsonConverter for every type this context
    // handles, and each JsonSerializable entry adds a root type that callers can pass to the
    // serializer. The SDK inference types get a TypeInfoPropertyName with an Sdk prefix because
    // some of them share simple names with types in Taldenix.Inference.Connect.LLM, such as
    // LlmOperationSupport. Without the prefix, two type-info properties on this context would have
    // the same name.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(Converters = new global::System.Type[] { typeof(global::Taldenix.Agent.Host.Core.Agent.RuntimePolicyJsonConverter) })]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionManager.RosterData))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Projects.Project[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionsNavigation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionDisplayHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionConfigurationHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionResourcesHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionProviderHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.SessionPreparedProviderHandoff))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Session.NativeResource[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage), TypeInfoPropertyName = "SdkLlmUsage")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus), TypeInfoPropertyName = "SdkLlmAgentContextStatus")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities), TypeInfoPropertyName = "SdkLlmAgentCapabilities")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextImport), TypeInfoPropertyName = "SdkLlmAgentContextImport")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentOwnership), TypeInfoPropertyName = "SdkLlmAgentOwnership")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind), TypeInfoPropertyName = "SdkLlmAgentRuntimePolicyKind")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAttachment), TypeInfoPropertyName = "SdkLlmAttachment")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmBinaryKind), TypeInfoPropertyName = "SdkLlmBinaryKind")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource), TypeInfoPropertyName = "SdkLlmContextMeasurementSource")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOperationSupport), TypeInfoPropertyName = "SdkLlmOperationSupport")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement), TypeInfoPropertyName = "SdkLlmOutputLimitEnforcement")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities), TypeInfoPropertyName = "SdkLlmProviderCapabilities")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel), TypeInfoPropertyName = "SdkLlmReasoningLevel")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolCapabilities), TypeInfoPropertyName = "SdkLlmToolCapabilities")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode), TypeInfoPropertyName = "SdkLlmToolChoiceMode")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>), TypeInfoPropertyName = "SdkIReadOnlyListLlmAttachment")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName = "SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>), TypeInfoPropertyName = "SdkIReadOnlySetLlmReasoningLevel")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode>), TypeInfoPropertyName = "SdkIReadOnlySetLlmToolChoiceMode")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Nullable<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>), TypeInfoPropertyName = "SdkNullableLlmReasoningLevel")]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Writes one agent resource as a JSON object, with all properties always present and
        // always in this order; none is skipped for holding a null or default value. The property
        // names come from the precomputed PropName_ members, so the writer does not encode a name
        // on each call.
        private void LlmAgentResourceSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmAgentResource? value)
        {
            // A null resource becomes a JSON null literal, not an empty object, so a reader sees
            // null where the resource was absent.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString with a null string writes a JSON null, so ResourceId, Kind, Label and
            // the later string properties appear as null, not missing, when unset.
            writer.WriteString(PropName_ResourceId, value.ResourceId);
            writer.WriteString(PropName_Kind, value.Kind);
            writer.WriteString(PropName_Label, value.Label);
            // The property name is written separately because the value goes through a type info.
            // That lets the enum follow whatever converter the LlmAgentResourceState info resolved
            // to, such as one supplied at run time in the options.
            writer.WritePropertyName(PropName_State);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.State, LlmAgentResourceState);
            writer.WritePropertyName(PropName_Started);
            // Started and Ended use the nullable DateTimeOffset type info, so a missing timestamp
            // is written as null and a present one in the converter's date format.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Started, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_Ended);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Ended, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_ExitCode);
            // ExitCode is a nullable int, so a resource that has not exited can write null here
            // instead of a zero that could be read as success.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExitCode, NullableInt32);
            writer.WriteString(PropName_Error, value.Error);
            writer.WriteString(PropName_OriginToolCallId, value.OriginToolCallId);
            writer.WriteString(PropName_ParentResourceId, value.ParentResourceId);
            writer.WriteString(PropName_AgentType, value.AgentType);
            // Backgrounded is a plain bool and is always written as true or false.
            writer.WriteBoolean(PropName_Backgrounded, value.Backgrounded);
            writer.WritePropertyName(PropName_Usage);
            // Usage is written by calling its handler directly on the same writer, which comes
            // right after the name written above. That handler writes null for a missing usage
            // object.
            LlmAgentResourceUsageSerializeHandler(writer, value.Usage);
            writer.WriteString(PropName_Summary, value.Summary);
            writer.WritePropertyName(PropName_Support);
            // Support goes through the same direct call. Its handler writes null when the value is
            // null, so the resource object stays well formed either way.
            LlmAgentResourceSupportSerializeHandler(writer, value.Support);
            writer.WriteEndObject();
        }
    
        // Describes the constructor parameters used when reading an LlmAgentResource. Each
        // Position must match the index the object creator reads from its argument array, and each
        // Name must match the JSON property name it binds to.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentResourceCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // The first four entries have no recorded default value and are marked
                // non-nullable. Support, at position 4, is flagged as a member initializer: it is
                // assigned on the created object rather than passed as a constructor argument.
                Name = "ResourceId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Label",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Support",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        
        /// <summary>
        /// Defines how to serialize a value of type <see cref="global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState> LlmAgentResourceState
            {
                // The ?? assignment caches the info on first read. Resolving through Options, not
                // calling Create_LlmAgentResourceState directly, lets the options pick the
                // resolver. There is no lock, so two first readers may both resolve, and the last
                // assignment is kept.
                get => _LlmAgentResourceState ?? (_LlmAgentResourceState = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState)));
            }
    
        // Builds the metadata for the resource state enum. Both the resource and anything else
        // typed with this enum use it through the cached property above.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState> Create_LlmAgentResourceState(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for this enum registered in the options at run time takes precedence.
            // Only when none is found does the default path below apply.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState>? jsonTypeInfo))
            {
                // The enum is treated as a simple value with the library's enum converter taken
                // from the given options, so no per-property metadata is built for it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState>(options));;
            }
    
            // Marks this context as the resolver that produced the info, on both paths, so the
            // options can tell which resolver owns it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines how to serialize a value of type <see cref="global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport> LlmAgentResourceSupport
            {
                // Lazily resolves and caches the support-object metadata in the same way as the
                // state property, going through Options on first use.
                get => _LlmAgentResourceSupport ?? (_LlmAgentResourceSupport = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)));
            }
    
        // Builds the read and write metadata for LlmAgentResourceSupport. Reading constructs the
        // object through its four-argument constructor, and writing uses
        // LlmAgentResourceSupportSerializeHandler.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport> Create_LlmAgentResourceSupport(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As with the enum, a converter registered in the options at run time wins, and none
            // of the object info below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport>
                {
                    // With ObjectCreator null, there is no parameterless route, so every instance
                    // read from JSON comes from the parameterized creator. That creator casts
                    // args[0] to args[2] to LlmOperationSupport and args[3] to String. Those
                    // indexes must stay in step with the Position values in
                    // LlmAgentResourceSupportCtorParamInit. If they drift, a cast fails or a value
                    // lands in the wrong slot.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport((global::Taldenix.Inference.Connect.LLM.LlmOperationSupport)args[0], (global::Taldenix.Inference.Connect.LLM.LlmOperationSupport)args[1], (global::Taldenix.Inference.Connect.LLM.LlmOperationSupport)args[2], (global::System.String)args[3]),
                    PropertyMetadataInitializer = _ => LlmAgentResourceSupportPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentResourceSupportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport), typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport), typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport), typeof(global::System.String)], modifiers: null),
                    SerializeHandler = LlmAgentResourceSupportSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
    
                // Combines the constructor delegate, the property and parameter initializers and
                // the write handler into one object info. The empty polymorphism options mean no
                // derived types are recognised for this object.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport>(options, objectInfo);
                // Null number handling leaves number reading and writing for this type to the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }
    
            // Set after the custom-converter branch as well, so the info records this context as
            // its source whichever way it was built.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Builds the per-property metadata for LlmAgentResourceSupport. It is called through
        // PropertyMetadataInitializer with the options captured when the object info was made.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentResourceSupportPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Four slots, one per serialized property, filled in the same order the write handler
            // emits them: Output, Stop, Terminal, Diagnostic.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
    
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmOperationSupport>
            {
                // The getter casts the boxed object and reads Output. The setter goes through the
                // __set_LlmAgentResourceSupport_Output helper instead of a direct assignment.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)obj).Output,
                Setter = static (obj, value) => __set_LlmAgentResourceSupport_Output((global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Output",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport).GetProperty("Output", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // JsonPropertyName is null, so the JSON name comes from PropertyName together with any
            // naming policy in the options. The AttributeProviderFactory looks up the property by
            // reflection only when its attributes are asked for.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
    
            // Stop has the same shape as Output: an LlmOperationSupport read through a cast getter
            // and written through its __set_ helper.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmOperationSupport>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)obj).Stop,
                Setter = static (obj, value) => __set_LlmAgentResourceSupport_Stop((global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Stop",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport).GetProperty("Stop", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Stored at index 1 to keep the array order matching the handler's write order.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
    
            // Terminal is the third LlmOperationSupport property and follows the same getter and
            // setter pattern.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmOperationSupport>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)obj).Terminal,
                Setter = static (obj, value) => __set_LlmAgentResourceSupport_Terminal((global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Terminal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport).GetProperty("Terminal", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Index 2, the last of the three enum properties.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
    
            // Diagnostic is the only string property. A null value is carried through unchanged by
            // the getter, and on writing it becomes a JSON null.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)obj).Diagnostic,
                Setter = static (obj, value) => __set_LlmAgentResourceSupport_Diagnostic((global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Diagnostic",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport).GetProperty("Diagnostic", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // All four slots are filled before the array is returned, so no entry is left null for
            // the serializer to find.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
    
            // The serializer matches these property infos by name with the constructor parameters,
            // which is how Output, Stop, Terminal and Diagnostic reach the constructor on reading.
            return properties;
        }
    
        // Writes a support object in a fixed order. The three enum values go through the
        // LlmOperationSupport type info, so a converter registered for that enum applies, and the
        // diagnostic is written as a plain string.
        private void LlmAgentResourceSupportSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport? value)
        {
            // A null support object becomes a JSON null. LlmAgentResourceSerializeHandler relies
            // on this, because it writes the Support name before calling here.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
    
            // Every property is written unconditionally, so a reader always finds all four keys.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Output);
            // This LlmOperationSupport property is the type info for the Connect.LLM enum, not the
            // SDK one, which is registered on this context as SdkLlmOperationSupport.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Output, LlmOperationSupport);
            writer.WritePropertyName(PropName_Stop);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Stop, LlmOperationSupport);
            writer.WritePropertyName(PropName_Terminal);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Terminal, LlmOperationSupport);
            // A null Diagnostic is written as JSON null.
            writer.WriteString(PropName_Diagnostic, value.Diagnostic);
            writer.WriteEndObject();
        }
    
        // Describes the four constructor parameters of LlmAgentResourceSupport in creator-argument
        // order. Names must match the JSON property names for binding to work.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentResourceSupportCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Output, Stop and Terminal have no declared default. Diagnostic is the only one
                // with a default (null) and the only nullable one, so JSON that leaves it out
                // still binds, with Diagnostic passed as null.
                Name = "Output",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Stop",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Terminal",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Diagnostic",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// Defines how to serialize a value of type <see cref="global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage> LlmAgentResourceUsage
            {
                // Caches the usage-object metadata on first use, resolving through Options like
                // the other type-info properties.
                get => _LlmAgentResourceUsage ?? (_LlmAgentResourceUsage = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage)));
            }
    
        // Builds the read and write metadata for LlmAgentResourceUsage. The resource handler
        // writes nested usage through LlmAgentResourceUsageSerializeHandler, which this info also
        // uses.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage> Create_LlmAgentResourceUsage(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered in the options at run time replaces all of the object info
            // below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage>
                {
                    // No parameterless creator is given, so usage objects are read only through
                    // the three-argument constructor. The arguments are cast as Int64, Int32 and
                    // Int64 at indexes 0, 1 and 2, and LlmAgentResourceUsageCtorParamInit must
                    // list its parameters in that order with those types. For example, a second
                    // argument boxed as a long would fail the Int32 cast at index 1.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage((global::System.Int64)args[0], (global::System.Int32)args[1], (global::System.Int64)args[2]),
                    PropertyMetadataInitializer = _ => LlmAgentResourceUsagePropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentResourceUsageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(global::System.Int64), typeof(global::System.Int32), typeof(global::System.Int64)], modifiers: null),
                    SerializeHandler = LlmAgentResourceUsageSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
    
                // Combines the constructor delegate, property and parameter initializers and write
                // handler into the object info. Its empty polymorphism options allow no derived
                // usage types.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage>(options, objectInfo);
                // Null number handling defers the treatment of the three numeric values to the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }
    
            // Records this context as the source of the usage info, whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
