/*
 * Maps four permission-related types (a polymorphic result, one of its derived cases, and a
 * request) to JSON for System.Text.Json, using hand-built metadata instead of reflection. Each
 * public property asks the context's Options for its type info once and caches it. The Options
 * then call the matching Create_ method to build the info, unless a converter registered at
 * runtime takes over. The Create_ methods get member lists from the PropInit and CtorParamInit
 * helpers, and the request's setters go through UnsafeAccessor methods that reach its property
 * setters by name.
 */
using System;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM
{
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Text.Json;
    using global::Taldenix.Inference.Connect.LLM;
    using global::Taldenix.Inference.Connect.LLM.Internal;
    using global::Taldenix.Inference.Common.LLM;
    using global::System.Collections.Immutable;
    using global::System.Collections.Generic;
    using global::System.Text.Json.Nodes;

    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Cache for the result's type info; it stays null until the property below is first read.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult>? _LlmAgentPermissionResult;

        /// <summary>
        /// Defines the source-generated JSON serialization contract for the LlmAgentPermissionResult type.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult> LlmAgentPermissionResult
        {
            // The ??= means only the first read goes through Options.GetTypeInfo and the cast;
            // later reads return the cached instance. Two threads reading at once may both resolve
            // it, and the last write wins.
            get => _LlmAgentPermissionResult ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult));
        }

        /// <summary>
        /// Builds the contract for the abstract-looking result base, whose concrete JSON shape is
        /// chosen by a discriminator rather than by its own members.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult> Create_LlmAgentPermissionResult(JsonSerializerOptions options)
        {
            // When the options hold a converter for this type, that converter's info comes back
            // through the out parameter and no object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult> objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult>
                {
                    // No creator is given, so the base can't be made directly while reading;
                    // reading has to go through a derived type chosen by the discriminator.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LlmAgentPermissionResultPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions
                    {
                        IgnoreUnrecognizedTypeDiscriminators = false,
                        TypeDiscriminatorPropertyName = "type",
                        UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
                        DerivedTypes =
                        {
                            new JsonDerivedType(typeof(LlmAgentPermissionCancelled), "cancelled"),
                            new JsonDerivedType(typeof(LlmAgentPermissionSelected), "selected"),
                        }
                    },
                    TypeClassifierFactory = null
                };
                // Combines the creator, the member callbacks and the polymorphism settings above
                // into the type info for these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult>(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
                // Reading throws when the JSON object has a member that maps to no known property.
                // So {"type":"cancelled","extra":1} fails rather than dropping "extra".
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }
            // Set in both branches, so even a converter-backed info is marked as coming from this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns zero members: the base adds nothing to the JSON beyond the "type" discriminator
        /// that the derived-type mapping writes. For example, a selected result is read from
        /// {"type":"selected", ...} and its other members come from the derived contract.
        /// </summary>
        private static JsonPropertyInfo[] LlmAgentPermissionResultPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[0];
            return properties;
        }

        /// <summary>
        /// Cache for the selected case's type info, filled on the first read of the property below.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected>? _LlmAgentPermissionSelected;

        /// <summary>
        /// Defines the source-generated JSON serialization contract for the LlmAgentPermissionSelected type.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected> LlmAgentPermissionSelected
        {
            // Same lazy, cached lookup as for the result base, keyed on the derived type.
            get => _LlmAgentPermissionSelected ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected));
        }

        /// <summary>
        /// Builds the contract for the "selected" case, which is created through a one-argument
        /// constructor instead of a parameterless one.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected> Create_LlmAgentPermissionSelected(JsonSerializerOptions options)
        {
            // A runtime converter for this type skips everything up to the OriginatingResolver
            // assignment.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected> objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected>
                {
                    // ObjectCreator is null because no parameterless construction is offered.
                    // Reading collects the constructor argument first, then casts args[0] to
                    // string and passes it in.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected((global::System.String)args[0]),
                    PropertyMetadataInitializer = _ => LlmAgentPermissionSelectedPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentPermissionSelectedCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new global::System.Type[]{typeof(global::System.String)}, null)!,
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                // Builds the type info for this derived case from the values above.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected>(options, objectInfo);
                // Null leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
                // Unknown members in a selected object make reading throw, as for the base.
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
            }
            // Ties the info to this context, including when a runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The runtime binds this extern to the request's set_Scope accessor by name, so the setter
        /// can be called even where the accessor isn't accessible from this class. The signature's
        /// first parameter is the target instance.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Scope")]
        private static extern void __set_LlmAgentPermissionRequest_Scope(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest obj, global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope value);

        /// <summary>
        /// Same binding, for the request's set_Tool accessor.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Tool")]
        private static extern void __set_LlmAgentPermissionRequest_Tool(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest obj, global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation value);

        /// <summary>
        /// Same binding, for the request's set_Choices accessor, typed as the read-only list
        /// interface.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Choices")]
        private static extern void __set_LlmAgentPermissionRequest_Choices(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest obj, global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice> value);

        /// <summary>
        /// Describes the request's three members, in order: Scope, Tool and Choices. Each getter
        /// casts the boxed object back to the request. Each setter goes through the matching
        /// UnsafeAccessor above, and the null-forgiving operator passes values through unchanged.
        /// </summary>
        private static JsonPropertyInfo[] LlmAgentPermissionRequestPropInit(JsonSerializerOptions options)
        {
            // Sized to exactly three; each slot below is filled once, at index 0, 1 and 2.
            var properties = new JsonPropertyInfo[3];
            var info0 = new JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope>
            {
                // JsonPropertyName is null, so the JSON name is "Scope", adjusted by any naming
                // policy in the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest)obj).Scope,
                Setter = static (obj, value) => __set_LlmAgentPermissionRequest_Scope((global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Scope",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest).GetProperty("Scope", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope), global::System.Array.Empty<global::System.Type>(), null)!
            };
            // Creates the property info for these options; the flags after it adjust it in place.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Required: reading a request whose JSON lacks Scope throws.
            properties[0].IsRequired = true;
            // Both nullability flags are false, so the serializer treats Scope as non-null for
            // writing and reading when the options respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Tool follows the same pattern as Scope: required and non-nullable, with its own
            // accessor and property lookup.
            var info1 = new JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest)obj).Tool,
                Setter = static (obj, value) => __set_LlmAgentPermissionRequest_Tool((global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Tool",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest).GetProperty("Tool", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation), global::System.Array.Empty<global::System.Type>(), null)!
            };
            // Stores Tool at index 1, matching its constructor position below.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Reading a request without Tool throws.
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // Choices is typed as the read-only list interface, so reading builds a list value
            // that fits that interface and passes it to the setter or constructor.
            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest)obj).Choices,
                Setter = static (obj, value) => __set_LlmAgentPermissionRequest_Choices((global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Choices",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest).GetProperty("Choices", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice>), global::System.Array.Empty<global::System.Type>(), null)!
            };
            // Stores Choices at index 2, the last slot.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Reading a request without Choices throws, and a non-nullable list is expected on
            // both sides.
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // The array order matches the constructor parameter positions 0, 1 and 2 declared
            // below.
            return properties;
        }

        /// <summary>
        /// Lists three constructor parameters with the same names and types as the properties
        /// above, so JSON members can bind to constructor arguments. None has a default or accepts
        /// null, so each one must come from the JSON.
        /// </summary>
        private static JsonParameterInfoValues[] LlmAgentPermissionRequestCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Position 0 gives Scope's index in the argument array; Tool uses 1 and Choices
                // uses 2.
                Name = "Scope",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Tool",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Choices",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
    }
}
