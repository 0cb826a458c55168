#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8600
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8604
#pragma warning disable CS8605
#pragma warning disable CS8606
#pragma warning disable CS8613
#pragma warning disable CS8614
#pragma warning disable CS8615
#pragma warning disable CS8616
#pragma warning disable CS8618
#pragma warning disable CS8622
#pragma warning disable CS8625
#pragma warning disable CS8631
#pragma warning disable CS8634
#pragma warning disable CS8643
#pragma warning disable CS8644
#pragma warning disable CS8646
#pragma warning disable SYSLIB1104
#pragma warning disable SYSLIB1220
#pragma warning disable SYSLIB1223

namespace Taldenix.Inference.Connect.LLM
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAgentClientToolDefinition>? _LlmAgentClientToolDefinition;

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_TurnId")]
        private static extern void __set_LlmAgentCitationsSnapshotEvent_TurnId_0(global::LlmAgentCitationsSnapshotEvent obj, string? value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_RequestId")]
        private static extern void __set_LlmAgentCitationsSnapshotEvent_RequestId(global::LlmAgentCitationsSnapshotEvent obj, string? value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Citations")]
        private static extern void __set_LlmAgentCitationsSnapshotEvent_Citations(global::LlmAgentCitationsSnapshotEvent obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation> value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ThreadId")]
        private static extern void __set_LlmAgentCitationsSnapshotEvent_ThreadId(global::LlmAgentEvent obj, string? value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_TurnId")]
        private static extern void __set_LlmAgentCitationsSnapshotEvent_TurnId_4(global::LlmAgentEvent obj, string? value);

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAgentCitationsSnapshotEvent> Create_LlmAgentCitationsSnapshotEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LlmAgentCitationsSnapshotEvent>(options, out JsonTypeInfo<global::LlmAgentCitationsSnapshotEvent> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LlmAgentCitationsSnapshotEvent>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LlmAgentCitationsSnapshotEvent(
                        (string)args[0],
                        (string)args[1],
                        (string)args[2],
                        (global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>)args[3]),
                    PropertyMetadataInitializer = _ => LlmAgentCitationsSnapshotEventPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentCitationsSnapshotEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LlmAgentCitationsSnapshotEvent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>)], modifiers: null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LlmAgentCitationsSnapshotEvent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentCitationsSnapshotEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::LlmAgentCitationsSnapshotEvent),
                Converter = null,
                Getter = static obj => ((global::LlmAgentCitationsSnapshotEvent)obj).TurnId,
                Setter = static (obj, value) => __set_LlmAgentCitationsSnapshotEvent_TurnId_0((global::LlmAgentCitationsSnapshotEvent)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TurnId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LlmAgentCitationsSnapshotEvent).GetProperty("TurnId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type?>(), modifiers: null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LlmAgentCitationsSnapshotEvent),
                Converter = null,
                Getter = static obj => ((global::LlmAgentCitationsSnapshotEvent)obj).RequestId,
                Setter = static (obj, value) => __set_LlmAgentCitationsSnapshotEvent_RequestId((global::LlmAgentCitationsSnapshotEvent)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RequestId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LlmAgentCitationsSnapshotEvent).GetProperty("RequestId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type?>(), modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LlmAgentCitationsSnapshotEvent),
                Converter = null,
                Getter = static obj => ((global::LlmAgentCitationsSnapshotEvent)obj).Citations,
                Setter = static (obj, value) => __set_LlmAgentCitationsSnapshotEvent_Citations((global::LlmAgentCitationsSnapshotEvent)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Citations",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LlmAgentCitationsSnapshotEvent).GetProperty("Citations", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, propertyType: typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>), indexParameters: global::System.Array.Empty<global::System.Type?>(), modifiers: null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::LlmAgentEvent),
                Converter = null,
                Getter = static obj => ((global::LlmAgentEvent)obj).ThreadId,
                Setter = static (obj, value) => __set_LlmAgentCitationsSnapshotEvent_ThreadId((global::LlmAgentEvent)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ThreadId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LlmAgentEvent).GetProperty("ThreadId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type?>(), modifiers: null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::LlmAgentEvent),
                Converter = null,
                Getter = static obj => ((global::LlmAgentEvent)obj).TurnId,
                Setter = static (obj, value) => __set_LlmAgentCitationsSnapshotEvent_TurnId_4((global::LlmAgentEvent)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TurnId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LlmAgentEvent).GetProperty("TurnId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type?>(), modifiers: null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentCitationsSnapshotEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "ThreadId",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new()
                {
                    Name = "TurnId",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new()
                {
                    Name = "RequestId",
                    ParameterType = typeof(string),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                },
                new()
                {
                    Name = "Citations",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.LLM.LlmCitation>),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false
                }
            };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAgentClientToolDefinition> LlmAgentClientToolDefinition
        {
            get => _LlmAgentClientToolDefinition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LlmAgentClientToolDefinition>)Options.GetTypeInfo(typeof(global::LlmAgentClientToolDefinition));
        }
    }
}
#nullable restore
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8600
#pragma warning restore CS8601
#pragma warning restore CS8602
#pragma warning restore CS8603
#pragma warning restore CS8604
#pragma warning restore CS8605
#pragma warning restore CS8606
#pragma warning restore CS8613
#pragma warning restore CS8614
#pragma warning restore CS8615
#pragma warning restore CS8616
#pragma warning restore CS8618
#pragma warning restore CS8622
#pragma warning restore CS8625
#pragma warning restore CS8631
#pragma warning restore CS8634
#pragma warning restore CS8643
#pragma warning restore CS8644
#pragma warning restore CS8646
#pragma warning restore SYSLIB1104
#pragma warning restore SYSLIB1220
#pragma warning restore SYSLIB1223
