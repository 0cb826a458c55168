/*
 * Supplies System.Text.Json type metadata for bool, decimal and double, their nullable forms, and
 * AgentSessionConfiguration. Each public property fetches its JsonTypeInfo from
 * Options.GetTypeInfo on first read and keeps it in a backing field. Each matching Create_ method
 * builds that info for a given options instance. A Create_ method first lets a converter
 * registered at runtime on those options take over, and otherwise falls back to a built-in
 * converter or an object description. Both paths then mark this context as the info's
 * OriginatingResolver.
 */
#nullable disable annotations
#nullable disable warnings

namespace Taldenix.Agent.Host.Core.Session
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    using Taldenix.Agent.Host.Core.Agent;
    using Taldenix.Agent.Host.Core.Projects;
    using Taldenix.Inference.Connect.LLM.Json;


    /// <inheritdoc />
    internal sealed partial class SessionsJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// The cast goes through object because GetTypeInfo returns the non-generic JsonTypeInfo.
        /// The cache is a plain null check, so concurrent first reads may each call GetTypeInfo
        /// before one result is kept.
        /// </summary>
        public JsonTypeInfo<bool> Boolean => _Boolean ?? (_Boolean = (JsonTypeInfo<bool>)(object)Options.GetTypeInfo(typeof(bool)));

        /// <summary>
        /// The Create_ methods for decimal and double repeat these steps, differing only in the
        /// built-in converter they pass.
        /// </summary>
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            // Returns true when the options hold a custom converter for bool; that info is used as
            // is, and the built-in converter below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> info))
            {
                // A value info carries no properties, so the whole JSON token is read and written
                // by the single converter passed here.
                info = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            // Set on both branches, so even a custom-converter info is attributed to this context.
            info.OriginatingResolver = this;
            return info;
        }

        public JsonTypeInfo<bool?> NullableBoolean => _NullableBoolean ?? (_NullableBoolean = (JsonTypeInfo<bool?>)(object)Options.GetTypeInfo(typeof(bool?)));

        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> info))
            {
                // The nullable converter is built on the converter that these options resolve for
                // bool. It maps JSON null to a null value and hands any other token to the
                // underlying converter.
                JsonConverter<bool?> converter = JsonMetadataServices.GetNullableConverter<bool>(options);
                info = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            info.OriginatingResolver = this;
            return info;
        }

        public JsonTypeInfo<decimal> Decimal => _Decimal ?? (_Decimal = (JsonTypeInfo<decimal>)(object)Options.GetTypeInfo(typeof(decimal)));

        private JsonTypeInfo<decimal> Create_Decimal(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal>(options, out JsonTypeInfo<decimal> info))
            {
                info = JsonMetadataServices.CreateValueInfo<decimal>(options, JsonMetadataServices.DecimalConverter);
            }

            info.OriginatingResolver = this;
            return info;
        }

        public JsonTypeInfo<decimal?> NullableDecimal => _NullableDecimal ?? (_NullableDecimal = (JsonTypeInfo<decimal?>)(object)Options.GetTypeInfo(typeof(decimal?)));

        private JsonTypeInfo<decimal?> Create_NullableDecimal(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal?>(options, out JsonTypeInfo<decimal?> info))
            {
                JsonConverter<decimal?> converter = JsonMetadataServices.GetNullableConverter<decimal>(options);
                info = JsonMetadataServices.CreateValueInfo<decimal?>(options, converter);
            }

            info.OriginatingResolver = this;
            return info;
        }

        public JsonTypeInfo<double> Double => _Double ?? (_Double = (JsonTypeInfo<double>)(object)Options.GetTypeInfo(typeof(double)));

        private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> info))
            {
                info = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
            }

            info.OriginatingResolver = this;
            return info;
        }

        public JsonTypeInfo<double?> NullableDouble => _NullableDouble ?? (_NullableDouble = (JsonTypeInfo<double?>)(object)Options.GetTypeInfo(typeof(double?)));

        private JsonTypeInfo<double?> Create_NullableDouble(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out JsonTypeInfo<double?> info))
            {
                JsonConverter<double?> converter = JsonMetadataServices.GetNullableConverter<double>(options);
                info = JsonMetadataServices.CreateValueInfo<double?>(options, converter);
            }

            info.OriginatingResolver = this;
            return info;
        }

        /// <summary>
        /// Follows the same cache-on-first-read pattern as the primitive properties above.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration> AgentSessionConfiguration => _AgentSessionConfiguration ?? (_AgentSessionConfiguration = (JsonTypeInfo<global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration>)(object)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration)));

        private JsonTypeInfo<global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration> Create_AgentSessionConfiguration(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration>(options, out JsonTypeInfo<global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration> jsonTypeInfo))
            {
                // With ObjectCreator null, there is no parameterless construction path, so
                // deserialization builds the object only through the eight-argument constructor.
                // The args array is read by position: two strings, runtime options, a string, the
                // tool list, the context policy, a long and an int. PropertyMetadataInitializer
                // ignores its argument and uses the captured options.
                // ConstructorAttributeProviderFactory looks up that same constructor by
                // reflection, public or not, by matching the exact parameter types.
                JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration((string)args[0], (string)args[1], (global::Taldenix.Inference.Connect.LLM.LlmAgentNativeRuntimeOptions)args[2], (string)args[3], (IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition>)args[4], (global::Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy)args[5], (long)args[6], (int)args[7]),
                    PropertyMetadataInitializer = _ => AgentSessionConfigurationPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentSessionConfigurationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(string), typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentNativeRuntimeOptions), typeof(string), typeof(IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition>), typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy), typeof(long), typeof(int)], modifiers: null),
                    SerializeHandler = AgentSessionConfigurationSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // Combines the creator, property and constructor-parameter metadata, and serialize
                // handler into one object info bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration>(options, objectInfo);
                // A null value here sets no type-level number handling on this info.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks the object info with this context, as the primitive Create_ methods do, on
            // both the custom-converter and default paths.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
