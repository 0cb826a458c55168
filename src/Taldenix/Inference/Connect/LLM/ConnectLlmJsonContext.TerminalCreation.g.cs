using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Inference.Connect.LLM
{
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Cache for the exit-result type info. It stays null until first use.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit> _LlmAgentTerminalExit;

        /// <summary>
        /// Setters are reached through UnsafeAccessor rather than direct assignment. The target
        /// setters may be init-only or non-public, and this avoids reflection at run time. Each
        /// Name string must match the compiler-emitted accessor name exactly. A renamed property
        /// makes the call throw MissingMethodException when it runs, not when it compiles.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_OutputByteLimit")]
        private static extern void __set_LlmAgentTerminalCreateRequest_OutputByteLimit(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest obj, ulong? value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Scope")]
        private static extern void __set_LlmAgentTerminalCreateRequest_Scope(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest obj, global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Command")]
        private static extern void __set_LlmAgentTerminalCreateRequest_Command(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest obj, string value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Arguments")]
        private static extern void __set_LlmAgentTerminalCreateRequest_Arguments(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest obj, global::System.Collections.Generic.IReadOnlyList<string> value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Environment")]
        private static extern void __set_LlmAgentTerminalCreateRequest_Environment(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable> value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_WorkingDirectory")]
        private static extern void __set_LlmAgentTerminalCreateRequest_WorkingDirectory(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest obj, string value);

        /// <summary>
        /// Builds the six property descriptors for LlmAgentTerminalCreateRequest. The array length
        /// must equal the number of entries filled. A slot left null would fail when the metadata
        /// is built.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentTerminalCreateRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong?>
            {
                // IsPublic and IsVirtual describe the declaring property. They must stay in step
                // with the class so that attribute lookup and ignore rules resolve the same
                // member.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj).OutputByteLimit,
                Setter = static (obj, value) => __set_LlmAgentTerminalCreateRequest_OutputByteLimit((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OutputByteLimit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest).GetProperty("OutputByteLimit", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(ulong?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // OutputByteLimit is optional and nullable: a missing member or a JSON null both leave
            // it null. As a ulong, a negative or out-of-range number fails to read instead of
            // wrapping.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<ulong?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj).Scope,
                Setter = static (obj, value) => __set_LlmAgentTerminalCreateRequest_Scope((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Scope",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest).GetProperty("Scope", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope>(options, info1);
            // Scope is required. A JSON payload that omits it is rejected with a JsonException
            // rather than left at the enum default. Null rules are not set because the value type
            // cannot hold null.
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj).Command,
                Setter = static (obj, value) => __set_LlmAgentTerminalCreateRequest_Command((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Command",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest).GetProperty("Command", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // Command must be present and non-null. The nullable flags make the serializer reject
            // a JSON null when reading and an unset value when writing, provided
            // nullable-annotation checking is enabled in the options.
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj).Arguments,
                Setter = static (obj, value) => __set_LlmAgentTerminalCreateRequest_Arguments((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Arguments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest).GetProperty("Arguments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info3);
            // Arguments is required even when there are none. Callers must send an empty array
            // rather than omit the member or send null.
            properties[3].IsRequired = true;
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj).Environment,
                Setter = static (obj, value) => __set_LlmAgentTerminalCreateRequest_Environment((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Environment",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest).GetProperty("Environment", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable>>(options, info4);
            // Environment follows the same rule as Arguments. An empty list is the way to express
            // "no extra variables".
            properties[4].IsRequired = true;
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj).WorkingDirectory,
                Setter = static (obj, value) => __set_LlmAgentTerminalCreateRequest_WorkingDirectory((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkingDirectory",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest).GetProperty("WorkingDirectory", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // WorkingDirectory is optional and may be null. Its parameter entry below is also
            // marked IsNullable = true, so a JSON null is accepted.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

            return properties;
        }

        /// <summary>
        /// Constructor parameter metadata, matched by name to the properties above. Position is the
        /// order of constructor arguments (Scope, Command, Arguments, Environment,
        /// WorkingDirectory, OutputByteLimit). It does not follow the property array order, which
        /// puts OutputByteLimit first. Reordering either list alone breaks deserialization, because
        /// values are bound by these positions.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentTerminalCreateRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // The names match the property names case-insensitively under the default options,
                // so a JSON member such as "scope" fills this parameter. Renaming a property
                // without renaming its parameter leaves the parameter unbound.
                Name = "Scope",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Command",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Arguments",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Environment",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "WorkingDirectory",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "OutputByteLimit",
                ParameterType = typeof(ulong?),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };

        /// <summary>
        /// Lazily resolved through Options.GetTypeInfo, so the instance is created by, and
        /// consistent with, the options this context is bound to. The ??= is not synchronized.
        /// Concurrent first calls may each resolve the value, but both get equivalent metadata and
        /// the last write wins, so the only cost is repeated work. The cast assumes the options
        /// return metadata for exactly LlmAgentTerminalExit.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit> LlmAgentTerminalExit
            => _LlmAgentTerminalExit ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit));
    }
}
