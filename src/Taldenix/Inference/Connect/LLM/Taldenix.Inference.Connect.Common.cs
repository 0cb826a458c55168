/*
 * Supplies System.Text.Json metadata by hand for two LLM shell types, so they can be read and
 * written without reflection-based discovery. The public LlmShellCallResult accessor resolves its
 * type info once through the context's options and caches it. LlmShellCall metadata comes from two
 * tables: one of property infos, whose getters and setters go through UnsafeAccessor stubs, and
 * one of constructor parameters. Create_LlmShellCallResult defers to a user converter registered
 * in the options when there is one. Otherwise it builds object info that constructs results
 * through their two-argument constructor and rejects unknown JSON members.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;

namespace Taldenix.Inference.Connect.LLM
{
    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Lazily filled cache for the accessor below, so the resolver chain runs only on first
        /// use.
        /// </summary>
        private JsonTypeInfo<LlmShellCallResult>? _LlmShellCallResult;

        /// <summary>
        /// Options.GetTypeInfo returns the non-generic JsonTypeInfo, so it is cast through object
        /// to the typed form. Later reads return the cached instance.
        /// </summary>
        public JsonTypeInfo<LlmShellCallResult> LlmShellCallResult => _LlmShellCallResult ??= (JsonTypeInfo<LlmShellCallResult>)(object)Options.GetTypeInfo(typeof(Taldenix.Inference.Common.LLM.LlmShellCallResult));

        /// <summary>
        /// The runtime binds each UnsafeAccessor stub to the named setter method of the first
        /// parameter's type, whatever that setter's accessibility. If no such method exists, a
        /// MissingMethodException is thrown on first call.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_TimeoutMs")]
        private static extern void __set_LlmShellCall_TimeoutMs(Taldenix.Inference.Common.LLM.LlmShellCall obj, long? value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_MaxOutputLength")]
        private static extern void __set_LlmShellCall_MaxOutputLength(Taldenix.Inference.Common.LLM.LlmShellCall obj, int? value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Commands")]
        private static extern void __set_LlmShellCall_Commands(Taldenix.Inference.Common.LLM.LlmShellCall obj, IReadOnlyList<string> value);

        /// <summary>
        /// Bound on LlmClientToolCall, because Id's DeclaringType below is that type and not
        /// LlmShellCall.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Id")]
        private static extern void __set_LlmShellCall_Id(Taldenix.Inference.Common.LLM.LlmClientToolCall obj, string value);

        /// <summary>
        /// Builds one property info per serialized member, each using the options' default
        /// converter, ignore condition, number handling and naming policy because those fields are
        /// null.
        /// </summary>
        private static JsonPropertyInfo[] LlmShellCallPropInit(JsonSerializerOptions options)
        {
            // Entries with the same Order keep this array order. With Id at -1 and the rest at 0,
            // output runs Id, TimeoutMs, MaxOutputLength, Commands.
            var props = new JsonPropertyInfo[4];

            // The static getter and setter lambdas capture nothing. AttributeProviderFactory finds
            // the PropertyInfo by reflection only when attributes are asked for.
            var info0 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Taldenix.Inference.Common.LLM.LlmShellCall),
                Converter = null,
                Getter = static obj => ((Taldenix.Inference.Common.LLM.LlmShellCall)obj).TimeoutMs,
                Setter = static (obj, value) => __set_LlmShellCall_TimeoutMs((Taldenix.Inference.Common.LLM.LlmShellCall)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TimeoutMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Taldenix.Inference.Common.LLM.LlmShellCall).GetProperty("TimeoutMs", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long?), System.Array.Empty<System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo binds these values to options, so the result is tied to this
            // options instance.
            props[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Taldenix.Inference.Common.LLM.LlmShellCall),
                Converter = null,
                Getter = static obj => ((Taldenix.Inference.Common.LLM.LlmShellCall)obj).MaxOutputLength,
                Setter = static (obj, value) => __set_LlmShellCall_MaxOutputLength((Taldenix.Inference.Common.LLM.LlmShellCall)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxOutputLength",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Taldenix.Inference.Common.LLM.LlmShellCall).GetProperty("MaxOutputLength", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int?), System.Array.Empty<System.Type>(), modifiers: null),
            };
            props[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Taldenix.Inference.Common.LLM.LlmShellCall),
                Converter = null,
                Getter = static obj => ((Taldenix.Inference.Common.LLM.LlmShellCall)obj).Commands,
                Setter = static (obj, value) => __set_LlmShellCall_Commands((Taldenix.Inference.Common.LLM.LlmShellCall)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Commands",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Taldenix.Inference.Common.LLM.LlmShellCall).GetProperty("Commands", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(System.Collections.Generic.IReadOnlyList<string>), System.Array.Empty<System.Type>(), modifiers: null),
            };
            props[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // A JSON object without "Commands" fails deserialization with a JsonException.
            props[2].IsRequired = true;
            // These two flags reject a null value for Commands only when the options respect
            // nullable annotations.
            props[2].IsGetNullable = false;
            props[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Taldenix.Inference.Common.LLM.LlmClientToolCall),
                Converter = null,
                Getter = static obj => ((Taldenix.Inference.Common.LLM.LlmClientToolCall)obj).Id,
                Setter = static (obj, value) => __set_LlmShellCall_Id((Taldenix.Inference.Common.LLM.LlmClientToolCall)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Taldenix.Inference.Common.LLM.LlmClientToolCall).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), System.Array.Empty<System.Type>(), modifiers: null),
            };
            props[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Id is also mandatory. Order -1 sorts it ahead of the default-zero members, so it is
            // written first.
            props[3].IsRequired = true;
            props[3].Order = -1;
            props[3].IsGetNullable = false;
            props[3].IsSetNullable = false;

            return props;
        }

        /// <summary>
        /// Parameters are matched to properties by name, and Position gives each value's slot in
        /// the args array passed to a parameterized creator. For example, Id fills args[0] and
        /// MaxOutputLength fills args[3].
        /// </summary>
        private static JsonParameterInfoValues[] LlmShellCallCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Only Id and Commands are non-nullable. TimeoutMs and MaxOutputLength accept
                // null. With HasDefaultValue false, an argument absent from the JSON gets its
                // type's default.
                IsNullable = false,
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                IsNullable = false,
                Name = "Commands",
                ParameterType = typeof(IReadOnlyList<string>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                IsNullable = true,
                Name = "TimeoutMs",
                ParameterType = typeof(long?),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
            },
            new JsonParameterInfoValues
            {
                IsNullable = true,
                Name = "MaxOutputLength",
                ParameterType = typeof(int?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
            },
        };

        /// <summary>
        /// Called per options instance to build LlmShellCallResult metadata. Whichever branch runs,
        /// the result is stamped with this context as its origin.
        /// </summary>
        private JsonTypeInfo<LlmShellCallResult> Create_LlmShellCallResult(JsonSerializerOptions options)
        {
            // If the options hold a converter for LlmShellCallResult, this returns type info
            // wrapping it and skips the object metadata entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LlmShellCallResult>(options, out JsonTypeInfo<Taldenix.Inference.Common.LLM.LlmShellCallResult> jsonTypeInfo))
            {
                // ObjectCreator is null, so deserialization always goes through the constructor,
                // casting args[0] to string and args[1] to the command-result list. Property
                // metadata is produced on demand with the same options.
                var objectInfo = new JsonObjectInfoValues<LlmShellCallResult>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new Taldenix.Inference.Common.LLM.LlmShellCallResult((string)args[0], (IReadOnlyList<Taldenix.Inference.Common.LLM.LlmShellCommandResult>)args[1]),
                    PropertyMetadataInitializer = _ => LlmShellCallResultPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmShellCallResultCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(Taldenix.Inference.Common.LLM.LlmShellCallResult).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, new[]{typeof(string),typeof(IReadOnlyList<Taldenix.Inference.Common.LLM.LlmShellCommandResult>)}, modifiers: null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
                // CreateObjectInfo combines the creator, property and parameter initializers into
                // one typed info.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Taldenix.Inference.Common.LLM.LlmShellCallResult>(options, objectInfo);
                // Null leaves number handling to the options-level setting.
                jsonTypeInfo.NumberHandling = null;
                // Any JSON property with no matching member makes deserialization throw instead of
                // being skipped.
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }
            // Marks this context as the resolver that produced the info, including the
            // converter-backed case.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
