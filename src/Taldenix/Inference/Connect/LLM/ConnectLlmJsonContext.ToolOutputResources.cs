/*
 * Describes to System.Text.Json how to read and write LlmToolOutputResource objects, and exposes
 * cached metadata for LlmToolOutputSessionResource. Create_LlmToolOutputResource builds the object
 * description, taking its property list from LlmToolOutputResourcePropInit and its single
 * constructor parameter from LlmToolOutputResourceCtorParamInit. When reading, the serializer
 * builds the object from the Uri value and then assigns the remaining members through the static
 * accessor methods, which call the type's set_ methods directly. The session-resource metadata is
 * resolved from the context options on first use and kept in a private field.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Nodes;
using System.Threading.Channels;
namespace Taldenix.Inference.Connect.LLM
{
    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Backing store for the LlmToolOutputSessionResource property; it stays null until that
        /// property is first read and then holds the resolved metadata.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputSessionResource> _LlmToolOutputSessionResource;

        /// <summary>
        /// Each accessor in this group binds at runtime to the named instance method on
        /// LlmToolOutputResource whatever its accessibility, so the property setters below can
        /// assign values the type may not expose publicly; if no such method exists, the call
        /// throws MissingMethodException when it is first invoked.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Uri")]
        private static extern void __set_LlmToolOutputResource_Uri(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Name")]
        private static extern void __set_LlmToolOutputResource_Name(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource obj, string? value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_MediaType")]
        private static extern void __set_LlmToolOutputResource_MediaType(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource obj, string? value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Text")]
        private static extern void __set_LlmToolOutputResource_Text(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource obj, string? value);

        /// <summary>
        /// The parameter type must match the Data property's declared type, a nullable
        /// ReadOnlyMemory&lt;byte&gt;, for the accessor to bind to set_Data.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Data")]
        private static extern void __set_LlmToolOutputResource_Data(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource obj, global::System.ReadOnlyMemory<byte>? value);

        /// <summary>
        /// Returns the metadata for LlmToolOutputResource under the given options. If
        /// TryGetTypeInfoForRuntimeCustomConverter returns true, the metadata it produced is used
        /// unchanged; otherwise an object description is assembled here. In both cases this context
        /// is recorded as the resolver the metadata came from.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputResource> Create_LlmToolOutputResource(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmToolOutputResource>(options, out JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputResource> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmToolOutputResource> objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmToolOutputResource>
                {
                    // There is no parameterless creation path, so each deserialized instance comes
                    // from the one-string constructor, with args[0] holding the value bound to the
                    // Uri parameter. For input {"Uri":"u","Text":"t"}, args[0] is "u", the object
                    // is constructed, and then Text is assigned through its setter.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::Taldenix.Inference.Common.LLM.LlmToolOutputResource((string)args[0]),
                    PropertyMetadataInitializer = _ => LlmToolOutputResourcePropInit(options),
                    ConstructorParameterMetadataInitializer = LlmToolOutputResourceCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string) }, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                // Combines the description with the options into usable metadata; the property and
                // constructor initializers are callbacks that the serializer invokes when it needs
                // the member lists.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputResource>(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds six property descriptions in array order, which is also the order in which
        /// properties are written: Uri, Name, MediaType, Text and Data, with BodyKind listed only
        /// so that it is ignored. The same options go to every CreatePropertyInfo call, so
        /// converters resolve against one set of settings.
        /// </summary>
        private static JsonPropertyInfo[] LlmToolOutputResourcePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj).Uri,
                Setter = static (obj, value) => __set_LlmToolOutputResource_Uri((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Uri",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource).GetProperty("Uri", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Uri is marked non-nullable for both writing and reading. When the options enforce
            // nullable annotations, a null Uri raises an error on write or in input; otherwise
            // these flags change nothing.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj).Name,
                Setter = static (obj, value) => __set_LlmToolOutputResource_Name((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Name, MediaType and Text keep the default nullability, so null is accepted on read
            // and written as JSON null unless the options skip nulls.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj).MediaType,
                Setter = static (obj, value) => __set_LlmToolOutputResource_MediaType((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MediaType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource).GetProperty("MediaType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj).Text,
                Setter = static (obj, value) => __set_LlmToolOutputResource_Text((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource).GetProperty("Text", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new JsonPropertyInfoValues<global::System.ReadOnlyMemory<byte>?>
            {
                // The serializer's built-in handling writes ReadOnlyMemory<byte> as a Base64
                // string and reads it back from one; a null Data value is written as JSON null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj).Data,
                Setter = static (obj, value) => __set_LlmToolOutputResource_Data((global::Taldenix.Inference.Common.LLM.LlmToolOutputResource)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource).GetProperty("Data", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.ReadOnlyMemory<byte>?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            // BodyKind has no getter, setter or attribute source, and its ignore condition is
            // Always, so the serializer never reads or writes it.
            var info5 = new JsonPropertyInfoValues<object>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputResource),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BodyKind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => null,
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        /// <summary>
        /// Describes the sole constructor parameter, Uri at position 0, which the serializer fills
        /// from the JSON property of the same name. With no default value, input lacking Uri can be
        /// rejected when the options require constructor parameters, and IsNullable false lets a
        /// null Uri be refused when nullable annotations are enforced.
        /// </summary>
        private static JsonParameterInfoValues[] LlmToolOutputResourceCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Uri",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// The first access resolves the metadata through Options and stores it in the backing
        /// field, so later reads skip the lookup. The cast relies on GetTypeInfo returning metadata
        /// for exactly this type.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputSessionResource> LlmToolOutputSessionResource => _LlmToolOutputSessionResource ??= (JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmToolOutputSessionResource>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmToolOutputSessionResource));
    }
}
