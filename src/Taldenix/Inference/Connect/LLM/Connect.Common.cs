/*
 * Describes to System.Text.Json how two internal tool-output types are read and written, without
 * reflection at run time. LegacyToolOutputPropInit builds the property list for LegacyToolOutput,
 * and its setters go through the accessors declared above it. The LegacyToolOutputBinary property
 * returns that type's metadata, resolved once through Options and then kept in a field.
 * Create_LegacyToolOutputBinary builds that metadata, and the object is created through its
 * four-argument constructor. A converter registered on the options at run time takes precedence
 * over the metadata built here.
 */
namespace Taldenix.Inference.Connect.LLM {
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Linq;
    using global::System.Net;
    using global::System.Net.Http;
    using global::System.Net.Http.Headers;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Runtime.Serialization;
    using global::System.Runtime.Versioning;
    using global::System.Security.Cryptography;
    using global::System.Text;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Text.RegularExpressions;
    using global::System.Threading;
    using global::System.Threading.Channels;
    using global::System.Threading.Tasks;
    using global::Taldenix.Inference.Connect.LLM;
    using global::Taldenix.Inference.Connect.LLM.Internal;
    using Taldenix.Inference.Common.LLM;
    
    
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
        
        /// <summary>
        /// Cache behind the LegacyToolOutputBinary property; it stays null until the first read.
        /// Two threads reading it at once may both resolve it, and the last write wins.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary> _LegacyToolOutputBinary;
        
        /// <summary>
        /// The UnsafeAccessor attribute binds this extern to the instance method named set_Parts on
        /// LegacyToolOutput. The runtime supplies the body, so the Parts setter can be called even
        /// where normal access rules would block it.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name="set_Parts")]
        private static extern void __set_LegacyToolOutput_Parts(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputPart> value);
        
        /// <summary>
        /// Bound the same way to the StructuredContent setter; the value is a nullable JsonElement,
        /// so an absent object is expressed as null rather than a default element.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name="set_StructuredContent")]
        private static extern void __set_LegacyToolOutput_StructuredContent(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput obj, global::System.Text.Json.JsonElement? value);
        
        /// <summary>
        /// Bound the same way to the IsError setter, which the IsError property metadata below uses
        /// for deserialization.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessorAttribute(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name="set_IsError")]
        private static extern void __set_LegacyToolOutput_IsError(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput obj, bool value);
        
        /// <summary>
        /// Called with the options in use, and returns the three JSON properties of
        /// LegacyToolOutput. Array order is the order the properties are written in, unless an
        /// order attribute changes it.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LegacyToolOutputPropInit(global::System.Text.Json.JsonSerializerOptions options) {
            // Size 3 matches the three properties filled in below; adding a property means growing
            // this array and adding another index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            
            // Parts is read through a plain cast and property get, and written through the
            // accessor above. A null JsonPropertyName means the JSON name comes from PropertyName,
            // passed through any naming policy on the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputPart>>
            {
                // These flags record that Parts is a public, non-virtual property, with no custom
                // converter, ignore condition or number handling of its own, so the options'
                // defaults apply.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput)obj).Parts,
                Setter = static (obj, value) => __set_LegacyToolOutput_Parts((global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput).GetProperty("Parts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputPart>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo turns the values object into a property bound to these options,
            // so the options in use must be the ones passed in.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking both directions non-nullable lets the serializer reject a null Parts on
            // write and a JSON null on read, when the options turn on nullable-annotation checks.
            // Without those checks the flags have no effect.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            
            // StructuredContent is a nullable JsonElement, so null is a valid value in both
            // directions, and no nullability flags are set on it after creation.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput)obj).StructuredContent,
                Setter = static (obj, value) => __set_LegacyToolOutput_StructuredContent((global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StructuredContent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput).GetProperty("StructuredContent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Text.Json.JsonElement?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 1 keeps StructuredContent between Parts and IsError in the written output.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            
            // IsError is a plain bool, so a missing JSON member leaves whatever value the object
            // already holds, and a JSON null cannot be read into it.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput)obj).IsError,
                Setter = static (obj, value) => __set_LegacyToolOutput_IsError((global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsError",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput).GetProperty("IsError", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The last of the three slots; all of them are filled before the array is returned.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            
            // The caller receives a new array on each call, so each options instance gets its own
            // property objects.
            return properties;
        }
        
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary> LegacyToolOutputBinary {
            get => _LegacyToolOutputBinary ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary));
        }
        
        /// <summary>
        /// Builds LegacyToolOutputBinary metadata for the given options, and tags the result with
        /// this context either way.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary> Create_LegacyToolOutputBinary(global::System.Text.Json.JsonSerializerOptions options) {
            // If the options hold a converter for LegacyToolOutputBinary, that converter's type
            // info comes back here and the object metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary> jsonTypeInfo))
            {
                // With ObjectCreator null there is no parameterless path, so every deserialized
                // instance goes through the four-argument constructor.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary((global::Taldenix.Inference.Common.LLM.LlmBinaryKind)args[0], (string)args[1], (global::System.ReadOnlyMemory<byte>)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => LegacyToolOutputBinaryPropInit(options),
                    ConstructorParameterMetadataInitializer = LegacyToolOutputBinaryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[]{ typeof(global::Taldenix.Inference.Common.LLM.LlmBinaryKind), typeof(string), typeof(global::System.ReadOnlyMemory<byte>), typeof(string) }, modifiers: null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };
                // CreateObjectInfo combines the creator, property and constructor-parameter
                // initializers into one contract; the initializers run lazily when the contract is
                // first configured.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutputBinary>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                // Disallow makes deserialization throw a JsonException when the JSON has a member
                // that maps to neither a property nor a constructor parameter, instead of skipping
                // it.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }
            // Set on both paths, the converter path included, so the options can tell which
            // resolver produced this metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
