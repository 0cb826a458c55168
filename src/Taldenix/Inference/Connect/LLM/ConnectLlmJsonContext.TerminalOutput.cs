/*
 * Supplies System.Text.Json metadata for LlmAgentTerminalExit and LlmAgentTerminalOutput, so both
 * can be read from and written to JSON without runtime reflection over their members. Each Create_
 * method either defers to a converter registered on the options or builds object metadata. That
 * metadata deserializes through the type's parameterized constructor, with property readers and
 * writers supplied as delegates. LlmAgentTerminalOutput takes an LlmAgentTerminalExit as its third
 * constructor argument, so the two shapes nest. Both types reject JSON properties they do not map,
 * so an unknown key fails deserialization instead of being dropped.
 */
#nullable enable
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS0162 // Unreachable code

namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>Source-generated System.Text.Json context for Connect LLM DTOs, tool definitions, streaming events, and observations.</summary>
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Cache for the LlmAgentTerminalOutput accessor below; it stays null until first read,
        /// then holds the instance returned by Options.GetTypeInfo, so later reads skip the lookup.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput>? _LlmAgentTerminalOutput;

        /// <summary>
        /// Binds by name to the ExitCode property's set accessor, letting the setter delegate write
        /// it even when that setter is not publicly callable; the first parameter is the target
        /// instance.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ExitCode")]
        extern static void __set_LlmAgentTerminalExit_ExitCode(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit obj, int? value);

        /// <summary>
        /// Same binding to the Signal set accessor, used by the second property's setter delegate.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Signal")]
        extern static void __set_LlmAgentTerminalExit_Signal(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit obj, string value);

        /// <summary>Gets metadata for the <see cref="global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit" /> type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit> LlmAgentTerminalExit { get; }
        /// <summary>
        /// Builds the metadata for LlmAgentTerminalExit against the given options; either branch
        /// ends with this context recorded as the origin before the result is returned.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit> Create_LlmAgentTerminalExit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a converter for this type, the helper returns metadata wrapping
            // that converter and the object description below is skipped, so a custom converter
            // takes precedence over the member-by-member shape.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit>
                {
                    // With no parameterless creator, instances are built only by the two-argument
                    // constructor. The deserializer collects values into args by constructor
                    // position, so args[0] is ExitCode and args[1] is Signal, as listed in
                    // LlmAgentTerminalExitCtorParamInit. For input {"ExitCode":137}, args holds
                    // 137 and null, giving an exit with no signal.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit((int?)args[0], (string)args[1]!),
                    PropertyMetadataInitializer = _ => LlmAgentTerminalExitPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentTerminalExitCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(int?), typeof(string)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions{},
                    TypeClassifierFactory = null,
                };

                // Turns the description into metadata; the property and constructor parameter
                // initializers are handed over as delegates rather than run here.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit>(options, objectInfo);
                // Null number handling means the options' own setting applies to this type.
                jsonTypeInfo.NumberHandling = null;
                // Disallow makes any JSON key that matches no property raise an error on read.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Runs on both branches, so converter-backed metadata is also tied to this context as
            // its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the two properties in the order ExitCode then Signal; the array length of 2
        /// must match the number of entries filled below.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentTerminalExitPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                // The getter reads the property directly, while the setter goes through the
                // accessor binding above. A null Converter lets the options choose the converter
                // for int?, so a JSON null yields a null ExitCode. PropertyName without a
                // JsonPropertyName leaves the written key to the options' naming policy.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit)obj).ExitCode,
                Setter = static (obj, value) => __set_LlmAgentTerminalExit_ExitCode((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExitCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit).GetProperty("ExitCode", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Combines these values with the options into the runtime property description.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info0);

            // Same layout for Signal, typed as string.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit)obj).Signal,
                Setter = static (obj, value) => __set_LlmAgentTerminalExit_Signal((global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Signal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit).GetProperty("Signal", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }

        /// <summary>
        /// Position values index into args in the creator above, and names are how JSON properties
        /// are matched to parameters. Neither parameter has a default value, and both accept null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentTerminalExitCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "ExitCode",
                ParameterType = typeof(int?),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Signal",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>Gets metadata for the <see cref="global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput" /> type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput> LlmAgentTerminalOutput => _LlmAgentTerminalOutput ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput));
        /// <summary>
        /// Same construction for LlmAgentTerminalOutput, whose three-argument constructor takes a
        /// string, a bool and a nested LlmAgentTerminalExit.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput> Create_LlmAgentTerminalOutput(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Converter precedence works as for the exit type.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput>
                {
                    // args[1] is unboxed to bool. If the JSON omits that member, the argument
                    // takes the type's default and reads as false. A missing third member leaves
                    // the nested exit null.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput((string)args[0]!, (bool)args[1]!, (global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit)args[2]!),
                    PropertyMetadataInitializer = _ => LlmAgentTerminalOutputPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentTerminalOutputCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(string), typeof(bool), typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions{},
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                // Unknown keys fail here as well, including inside the nested exit object, since
                // that type's own metadata also disallows them.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Marks this context as the resolver that produced the metadata, on both branches.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
