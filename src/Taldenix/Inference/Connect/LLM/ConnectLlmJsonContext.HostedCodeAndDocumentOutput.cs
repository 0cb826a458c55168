/*
 * Supplies System.Text.Json contract metadata for LlmHostedCodeOutput and a cached type-info
 * accessor for LlmHostedDocumentMatch, as part of the ConnectLlmJsonContext resolver. Each public
 * type-info property is filled lazily from Options.GetTypeInfo, which routes back into this
 * context's resolver and, for LlmHostedCodeOutput, into Create_LlmHostedCodeOutput. That factory
 * either accepts a converter-backed type info or assembles object metadata from two lists:
 * LlmHostedCodeOutputPropInit supplies the four readable and settable properties, and
 * LlmHostedCodeOutputCtorParamInit supplies the three constructor parameters. Deserialization
 * builds instances through the three-argument constructor, and property setters go through
 * UnsafeAccessor externs.
 */
#pragma warning disable CS8764
#pragma warning disable CA1825
#nullable enable
namespace Taldenix.Inference.Connect.LLM
{
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Cache for the LlmHostedCodeOutput type info; stays null until the public property is
        /// first read.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput>? _LlmHostedCodeOutput;
        /// <summary>
        /// Cache for the LlmHostedDocumentMatch type info, filled the same lazy way by its property
        /// below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch>? _LlmHostedDocumentMatch;
    
        /// <summary>
        /// Describes a single constructor parameter named File of type ProviderFileReference at
        /// position 0, with no default value and not nullable, for use as constructor parameter
        /// metadata for LlmFileReference.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmFileReferenceCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "File",
                ParameterType = typeof(global::Taldenix.Inference.Common.Media.ProviderFileReference),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
    
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1221
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput> LlmHostedCodeOutput
#pragma warning restore CA1221
        {
            // The ??= resolves once per context instance and then returns the stored value; the
            // cast holds because GetTypeInfo is asked for exactly this type.
            get => _LlmHostedCodeOutput ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput));
        }
    
        /// <summary>
        /// Builds the contract for LlmHostedCodeOutput against the given options; the result is
        /// marked as originating from this context whichever branch supplies it.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput> Create_LlmHostedCodeOutput(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the helper yields a type info for a converter registered at runtime, that info
            // is used as is and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput>
                {
                    // No parameterless creator is given, so deserialization must go through the
                    // parameterized constructor below.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput((string?)args[0], (global::System.Collections.Generic.IReadOnlyList<string>?)args[1], (global::System.Collections.Generic.IReadOnlyList<string>?)args[2]),
                    PropertyMetadataInitializer = _ => LlmHostedCodeOutputPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmHostedCodeOutputCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(global::System.Collections.Generic.IReadOnlyList<string>)}, null)!,
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput>(options, objectInfo);
                // A null number handling leaves the choice to the options passed in.
                jsonTypeInfo.NumberHandling = null;
            }
    
            // Set on both branches so the type info records this context as the resolver that
            // produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// The runtime binds this extern to the Code property's setter by its accessor name,
        /// reaching it even when the setter is not public.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Code")]
        private static extern void __set_LlmHostedCodeOutput_Code(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput obj, string value);
    
        /// <summary>
        /// Same binding for the Logs setter; the value may be null.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Logs")]
        private static extern void __set_LlmHostedCodeOutput_Logs(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput obj, global::System.Collections.Generic.IReadOnlyList<string>? value);
    
        /// <summary>
        /// Same binding for the ImageUrls setter; the value may be null.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ImageUrls")]
        private static extern void __set_LlmHostedCodeOutput_ImageUrls(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput obj, global::System.Collections.Generic.IReadOnlyList<string>? value);
    
        /// <summary>
        /// Unlike the three above, this binds to the Resources setter on LlmHostedToolOutput, which
        /// is where the Resources property is declared.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Resources")]
        private static extern void __set_LlmHostedCodeOutput_Resources(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>? value);
    
        /// <summary>
        /// Returns one entry per property, in the order Code, Logs, ImageUrls, Resources; the
        /// options are passed through to each CreatePropertyInfo call.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmHostedCodeOutputPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size of 4 must match the four slots filled below; adding a property means
            // growing it.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
    
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput)obj).Code,
                Setter = static (obj, value) => __set_LlmHostedCodeOutput_Code((global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput).GetProperty("Code", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 0 holds Code; slot order is also the order properties are written.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput)obj).Logs,
                Setter = static (obj, value) => __set_LlmHostedCodeOutput_Logs((global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Logs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput).GetProperty("Logs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 1 holds Logs, a nullable list of strings.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput)obj).ImageUrls,
                Setter = static (obj, value) => __set_LlmHostedCodeOutput_ImageUrls((global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ImageUrls",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedCodeOutput).GetProperty("ImageUrls", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 2 holds ImageUrls, typed the same as Logs.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput)obj).Resources,
                Setter = static (obj, value) => __set_LlmHostedCodeOutput_Resources((global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Resources",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolOutput).GetProperty("Resources", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 3 holds the list of InferenceResourceDescriptor values.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Common.Resources.InferenceResourceDescriptor>>(options, info3);
    
            // The returned array is consumed by PropertyMetadataInitializer in
            // Create_LlmHostedCodeOutput.
            return properties;
        }
    
        /// <summary>
        /// Lists the constructor parameters whose names match the Code, Logs and ImageUrls
        /// properties, so matching JSON members are bound to the constructor instead of the
        /// setters.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmHostedCodeOutputCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Position 0 feeds args[0]; IsNullable true allows a JSON null, and with no
                // default value an absent member arrives as null under default options.
                Name = "Code",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Position 1 feeds args[1], the Logs list; a null list is allowed.
                Name = "Logs",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Position 2 feeds args[2], the ImageUrls list; a null list is allowed.
                Name = "ImageUrls",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };
    
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable CA1221
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch> LlmHostedDocumentMatch
#pragma warning restore CA1221
        {
            // Resolved lazily the same way as LlmHostedCodeOutput: GetTypeInfo is asked once for
            // LlmHostedDocumentMatch, and the cast result is kept in _LlmHostedDocumentMatch.
            get => _LlmHostedDocumentMatch ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch));
        }
    }
}
#pragma warning restore CA1825
#pragma warning restore CS8764
