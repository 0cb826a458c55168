#nullable disable annotations
#nullable disable warnings
#pragma warning disable CS0618 // Suppress warnings about Obsolete members usage in generated code.
#pragma warning disable CA1812 // Internal class that is apparently never instantiated
#pragma warning disable IL2026 // Suppress warnings about uses of Activator.CreateInstance in our trimming-safe generated code.
#pragma warning disable IL2075 // Suppress warnings about uses of reflection in our trimming-safe generated code.
#pragma warning disable IL2067 // Suppress warnings about uses of reflection in our trimming-safe generated code.
#pragma warning disable IL2060 // Suppress warnings about uses of reflection in our trimming-safe generated code.
#pragma warning disable IL3050 // Suppress warnings about uses of Type.MakeGenericType in rooted methods.
#pragma warning disable IL2111 // Suppress warnings about uses of Type.MakeGenericType in our trimming-safe generated code.
#pragma warning disable SA1118
namespace Taldenix.Agent.Host.Core.Session
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::Taldenix.Agent.Sdk.Inference;
    using global::System.Runtime.InteropServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::Taldenix.Agent.Sdk;
    using global::Taldenix.Agent.Host.Core.Agent;
    using global::Taldenix.Agent.Host.Core.Projects;
    using global::Taldenix.Agent.Host;
    using global::Taldenix.Agent.Host.Core.Session;
    using global::Taldenix.Agent.Host.Core;
    using global::Taldenix.Inference.Connect.LLM;

    internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.TokenUsageSummary> Create_TokenUsageSummary(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Sdk.TokenUsageSummary>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.TokenUsageSummary> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Sdk.TokenUsageSummary> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Sdk.TokenUsageSummary>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Sdk.TokenUsageSummary((long?)args[0], (long?)args[1], (long?)args[2], (long?)args[3], (long?)args[4], (long?)args[5], (global::Taldenix.Agent.Sdk.UsageCoverage)args[6], (bool)args[7]),
                    PropertyMetadataInitializer = _ => TokenUsageSummaryPropInit(options),
                    ConstructorParameterMetadataInitializer = TokenUsageSummaryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new[] { typeof(long?), typeof(long?), typeof(long?), typeof(long?), typeof(long?), typeof(long?), typeof(global::Taldenix.Agent.Sdk.UsageCoverage), typeof(bool) }, modifiers: null),
                    SerializeHandler = TokenUsageSummarySerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TokenUsageSummaryPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).InputTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_InputTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InputTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("InputTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).OutputTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_OutputTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OutputTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("OutputTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).TotalTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_TotalTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TotalTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("TotalTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).KnownInputTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_KnownInputTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KnownInputTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("KnownInputTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).KnownOutputTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_KnownOutputTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KnownOutputTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("KnownOutputTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).KnownTotalTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_KnownTotalTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KnownTotalTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("KnownTotalTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.UsageCoverage>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).Coverage,
                Setter = static (obj, value) => __set_TokenUsageSummary_Coverage((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Coverage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("Coverage", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::Taldenix.Agent.Sdk.UsageCoverage), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).HasUnmeasuredHistory,
                Setter = static (obj, value) => __set_TokenUsageSummary_HasUnmeasuredHistory((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasUnmeasuredHistory",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("HasUnmeasuredHistory", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).CachedInputTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_CachedInputTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CachedInputTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("CachedInputTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).CacheWriteInputTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_CacheWriteInputTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CacheWriteInputTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("CacheWriteInputTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj).ReasoningOutputTokens,
                Setter = static (obj, value) => __set_TokenUsageSummary_ReasoningOutputTokens((global::Taldenix.Agent.Sdk.TokenUsageSummary)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReasoningOutputTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary).GetProperty("ReasoningOutputTokens", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            return properties;
        }
    }
}
