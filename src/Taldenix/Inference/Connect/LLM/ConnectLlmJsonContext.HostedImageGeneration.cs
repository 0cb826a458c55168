/*
 * Describes four hosted-tool types to System.Text.Json so values can be read and written through
 * this context. Each public property resolves its type's metadata through Options.GetTypeInfo once
 * and keeps it in a backing field. Each Create_ method builds that metadata: it first lets a
 * custom converter registered on the options take over, otherwise describes the type as an object
 * or an enum, and finally records this context as the originating resolver. LlmHostedToolOutput is
 * polymorphic on a "type" property, and LlmImageGenerationTool is rebuilt through its one-argument
 * constructor.
 */
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Metadata = System.Text.Json.Serialization.Metadata;

namespace Taldenix.Inference.Connect.LLM
{
    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, Metadata.IJsonTypeInfoResolver {
        /// <summary>
        /// Backing caches for the four metadata properties below; each stays null until its getter
        /// first runs.
        /// </summary>
        private Metadata.JsonTypeInfo<LlmHostedToolOutput> _LlmHostedToolOutput;
        private Metadata.JsonTypeInfo<LlmHostedToolPhase> _LlmHostedToolPhase;
        private Metadata.JsonTypeInfo<LlmImageGenerationAction> _LlmImageGenerationAction;
        private Metadata.JsonTypeInfo<LlmImageGenerationTool> _LlmImageGenerationTool;
        /// <summary>
        /// UnsafeAccessor binds this extern to LlmHostedToolOutput's Resources setter, so
        /// deserialization can assign Resources whatever that setter's accessibility is.
        /// </summary>
        [System.Runtime.CompilerServices.UnsafeAccessorAttribute(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Resources")]
        private static extern void __set_LlmHostedToolOutput_Resources(LlmHostedToolOutput obj, IReadOnlyList<InferenceResourceDescriptor> value);
        /// <summary>
        /// Defines the source-generated JsonTypeInfo for LlmHostedToolOutput.
        /// </summary>
        public Metadata.JsonTypeInfo<LlmHostedToolOutput> LlmHostedToolOutput {
            // The first read resolves through Options and stores the result, so later reads return
            // the cached instance without a lookup.
            get => _LlmHostedToolOutput ?? (_LlmHostedToolOutput = (Metadata.JsonTypeInfo<LlmHostedToolOutput>)Options.GetTypeInfo(typeof(LlmHostedToolOutput)));
        }
        private Metadata.JsonTypeInfo<LlmHostedToolOutput> Create_LlmHostedToolOutput(JsonSerializerOptions options) {
            // When the options hold a custom converter for this type, the metadata wrapping it is
            // used as-is and the object description below is skipped; OriginatingResolver is still
            // set afterwards.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LlmHostedToolOutput>(options, out Metadata.JsonTypeInfo<LlmHostedToolOutput> jsonTypeInfo)) {
                // No parameterless creator is given, so a value is only materialized through a
                // derived type named by the "type" discriminator. For example, {"type":"image"}
                // reads as LlmHostedImageOutput. An unknown discriminator fails on read, because
                // unrecognized values are not ignored. Serializing a runtime type outside the five
                // listed throws, because of FailSerialization.
                Metadata.JsonObjectInfoValues<LlmHostedToolOutput> objectInfo = new Metadata.JsonObjectInfoValues<LlmHostedToolOutput> {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LlmHostedToolOutputPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions {
                        IgnoreUnrecognizedTypeDiscriminators = false,
                        TypeDiscriminatorPropertyName = "type",
                        UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
                        DerivedTypes = { new JsonDerivedType(typeof(LlmHostedSearchOutput), "search"), new JsonDerivedType(typeof(LlmHostedCodeOutput), "code"), new JsonDerivedType(typeof(LlmHostedDocumentSearchOutput), "document-search"), new JsonDerivedType(typeof(LlmHostedMcpOutput), "mcp"), new JsonDerivedType(typeof(LlmHostedImageOutput), "image") }
                    },
                    TypeClassifierFactory = null
                };
                // NumberHandling is left at default, so the type sets no number-handling override
                // of its own.
                jsonTypeInfo = Metadata.JsonMetadataServices.CreateObjectInfo<LlmHostedToolOutput>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            // Tags the metadata with this context so it is identified as the resolver that
            // produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static Metadata.JsonPropertyInfo[] LlmHostedToolOutputPropInit(JsonSerializerOptions options) {
            // Sized for exactly one entry, because Resources is the only member described for the
            // base type.
            Metadata.JsonPropertyInfo[] properties = new Metadata.JsonPropertyInfo[1];
            // The getter reads Resources directly, and the setter goes through the accessor
            // declared above. With JsonPropertyName null, the JSON name is "Resources", subject to
            // any naming policy on the options. The attribute provider looks the property up by
            // reflection only when its attributes are requested.
            Metadata.JsonPropertyInfoValues<IReadOnlyList<InferenceResourceDescriptor>> info0 = new Metadata.JsonPropertyInfoValues<IReadOnlyList<InferenceResourceDescriptor>> {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LlmHostedToolOutput),
                Converter = null,
                Getter = static obj => ((LlmHostedToolOutput)obj).Resources,
                Setter = static (obj, value) => __set_LlmHostedToolOutput_Resources((LlmHostedToolOutput)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Resources",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LlmHostedToolOutput).GetProperty("Resources", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(IReadOnlyList<InferenceResourceDescriptor>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo binds the description to these options; the result is the
            // property list that the object metadata receives through PropertyMetadataInitializer.
            properties[0] = Metadata.JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<InferenceResourceDescriptor>>(options, info0);
            return properties;
        }
        /// <summary>
        /// Defines the source-generated JsonTypeInfo for LlmHostedToolPhase.
        /// </summary>
        public Metadata.JsonTypeInfo<LlmHostedToolPhase> LlmHostedToolPhase {
            get => _LlmHostedToolPhase ?? (_LlmHostedToolPhase = (Metadata.JsonTypeInfo<LlmHostedToolPhase>)Options.GetTypeInfo(typeof(LlmHostedToolPhase)));
        }
        private Metadata.JsonTypeInfo<LlmHostedToolPhase> Create_LlmHostedToolPhase(JsonSerializerOptions options) {
            // Enum values are handled by the library's enum converter for these options, so their
            // JSON form follows whatever enum settings the options carry.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LlmHostedToolPhase>(options, out Metadata.JsonTypeInfo<LlmHostedToolPhase> jsonTypeInfo)) {
                jsonTypeInfo = Metadata.JsonMetadataServices.CreateValueInfo<LlmHostedToolPhase>(options, Metadata.JsonMetadataServices.GetEnumConverter<LlmHostedToolPhase>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source-generated JsonTypeInfo for LlmImageGenerationAction.
        /// </summary>
        public Metadata.JsonTypeInfo<LlmImageGenerationAction> LlmImageGenerationAction {
            get => _LlmImageGenerationAction ?? (_LlmImageGenerationAction = (Metadata.JsonTypeInfo<LlmImageGenerationAction>)Options.GetTypeInfo(typeof(LlmImageGenerationAction)));
        }
        private Metadata.JsonTypeInfo<LlmImageGenerationAction> Create_LlmImageGenerationAction(JsonSerializerOptions options) {
            // Same enum handling as LlmHostedToolPhase: a custom converter wins if registered,
            // otherwise the options' enum converter is used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LlmImageGenerationAction>(options, out Metadata.JsonTypeInfo<LlmImageGenerationAction> jsonTypeInfo)) {
                jsonTypeInfo = Metadata.JsonMetadataServices.CreateValueInfo<LlmImageGenerationAction>(options, Metadata.JsonMetadataServices.GetEnumConverter<LlmImageGenerationAction>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Defines the source-generated JsonTypeInfo for LlmImageGenerationTool.
        /// </summary>
        public Metadata.JsonTypeInfo<LlmImageGenerationTool> LlmImageGenerationTool {
            get => _LlmImageGenerationTool ?? (_LlmImageGenerationTool = (Metadata.JsonTypeInfo<LlmImageGenerationTool>)Options.GetTypeInfo(typeof(LlmImageGenerationTool)));
        }
        private Metadata.JsonTypeInfo<LlmImageGenerationTool> Create_LlmImageGenerationTool(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<LlmImageGenerationTool>(options, out Metadata.JsonTypeInfo<LlmImageGenerationTool> jsonTypeInfo)) {
                // Deserialization calls the one-argument constructor, casting args[0] to
                // LlmImageGenerationAction. That argument's slot is described by
                // LlmImageGenerationToolCtorParamInit, and ConstructorAttributeProviderFactory
                // locates the same constructor by its single parameter type. The empty
                // JsonPolymorphismOptions means no type discriminator is read or written for this
                // type.
                Metadata.JsonObjectInfoValues<LlmImageGenerationTool> objectInfo = new Metadata.JsonObjectInfoValues<LlmImageGenerationTool> {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new LlmImageGenerationTool((LlmImageGenerationAction)args[0]),
                    PropertyMetadataInitializer = _ => LlmImageGenerationToolPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmImageGenerationToolCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(LlmImageGenerationTool).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(LlmImageGenerationAction) }, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                // The property list comes lazily from LlmImageGenerationToolPropInit when the
                // library first needs it.
                jsonTypeInfo = Metadata.JsonMetadataServices.CreateObjectInfo<LlmImageGenerationTool>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
