/*
 * Tells System.Text.Json how to read and write each property of LlmCapabilityOverrides, inside the
 * ConnectionJson serializer context whose root type is StoredConnection and whose options ask for
 * indented output, "\n" line breaks and enums written as strings. The single method builds one
 * JsonPropertyInfoValues record per property, holding a typed getter, a setter that forwards to a
 * __set_LlmCapabilityOverrides_* helper, the C# property name and a lazy reflective lookup used
 * only for attributes. Each record is turned into a JsonPropertyInfo by
 * JsonMetadataServices.CreatePropertyInfo against the options passed in and stored at a fixed
 * index of a 26-slot array, which is returned once every slot is filled. The array order is the
 * order in which the serializer walks the members. Nullable annotations are enabled without
 * nullable warnings, and warnings about obsolete members stay silenced until the closing restore.
 */
#nullable enable annotations
#pragma warning disable CS0618

namespace Taldenix.Agent.Host.Core.Connections
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, NewLine = "\n", UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Agent.Host.Core.Connections.StoredConnection))]
    internal sealed partial class ConnectionJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Every JsonPropertyInfo it returns is bound to the options argument, so metadata for a
        /// different options instance needs its own call. Nothing is cached here: each call
        /// allocates a new array and 26 new property objects. No entry sets JsonPropertyName, so
        /// each JSON key comes from the C# property name.
        /// </summary>
        private static JsonPropertyInfo[] LlmCapabilityOverridesPropInit(JsonSerializerOptions options)
        {
            // The length must match the number of blocks below, because indices 0 to 25 are each
            // assigned exactly once. A 27th block added without growing the array throws
            // IndexOutOfRangeException at index 26. A block removed without shrinking the array
            // leaves the last slot null.
            var properties = new JsonPropertyInfo[26];
            // SupportsStreaming fills slot 0, so it is the first member walked when the object is
            // written. typeof(InferenceSupport?) compiles, so InferenceSupport is a value type and
            // this is Nullable<InferenceSupport>. A JSON null reaches the setter as null. The !
            // after value only quiets the nullable checker; it neither tests nor replaces the
            // value.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsStreaming,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsStreaming((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsStreaming",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsStreaming", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Converter is null, so CreatePropertyInfo resolves the converter for
            // InferenceSupport? from the options. IgnoreCondition and NumberHandling are left at
            // default, so the options' own settings for skipping members and parsing numbers apply
            // to this property.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // SupportsStreamingUsage repeats the slot-0 pattern at slot 1. The
            // AttributeProviderFactory lambda runs only when something asks for the property's
            // attributes. It searches public and non-public instance properties by name and by the
            // exact return type, so renaming or retyping the property means changing both the
            // string and the typeof here.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsStreamingUsage,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsStreamingUsage((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsStreamingUsage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsStreamingUsage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 1 places this member right after SupportsStreaming in the written object.
            // Swapping two assignment indices changes the member order of the JSON but not any
            // value.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // SupportsUsageDeltas, slot 2. IsProperty, IsPublic and IsVirtual record what the
            // member is: a public, non-virtual property rather than a field. These flags are fixed
            // values, not read from the class, so they must be changed by hand if the member
            // changes.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsUsageDeltas,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsUsageDeltas((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsUsageDeltas",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsUsageDeltas", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // The getter is a typed Func returning InferenceSupport? directly, so writing this
            // member needs only a cast and a property read, with no reflective invoke.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // SupportsReasoningText, slot 3. The setter does not assign the property itself; it
            // calls __set_LlmCapabilityOverrides_SupportsReasoningText. Any rule about how the
            // value is stored therefore sits in that helper, not in this record.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsReasoningText,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsReasoningText((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsReasoningText",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsReasoningText", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 3 gets its own JsonPropertyInfo instance; no entry is shared between indices or
            // between calls.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // SupportsModelListing, slot 4. Reading separates two cases: "SupportsModelListing":
            // null calls the setter with null, while a JSON object without this key never calls
            // the setter, so the property keeps whatever value the instance already had.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsModelListing,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsModelListing((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsModelListing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsModelListing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 4 puts this member between SupportsReasoningText and SupportsAccountUsage in
            // the output.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // SupportsAccountUsage, slot 5. IsExtensionData is false, so unknown JSON members are
            // never collected here; the property only receives a member whose key matches its name
            // under the options' case-sensitivity rule. HasJsonInclude false marks that no
            // [JsonInclude] was needed, since the property is public.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsAccountUsage,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsAccountUsage((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsAccountUsage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsAccountUsage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // After slot 5, six of the 26 slots are filled. The remaining blocks keep the same
            // pattern of one record per slot.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // SupportsJsonSchema, slot 6. PropertyName serves two uses: it is the JSON key,
            // because JsonPropertyName is null, and it is the name for the reflective lookup. The
            // context attribute sets no naming policy, so the written key is SupportsJsonSchema
            // letter for letter unless the options passed in carry one.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsJsonSchema,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsJsonSchema((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsJsonSchema",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsJsonSchema", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 6 precedes SupportsJsonObject. The two flags are separate members with separate
            // slots, and a value in one never sets the other.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            // SupportsJsonObject, slot 7. Its lambdas are declared static, so they capture no
            // local state; they depend only on the object argument and the helper they call.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsJsonObject,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsJsonObject((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsJsonObject",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsJsonObject", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 7 closes the run of eight InferenceSupport? entries that comes before the one
            // collection-valued member.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            // ReasoningLevels, slot 8, is the only collection among the 26. The ? on IReadOnlySet
            // is a nullable reference annotation with no runtime type, so the lookup below uses
            // typeof(IReadOnlySet<LlmReasoningLevel>) without it. With Converter null, both the
            // set's converter and how its elements are written come from the options.
            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Inference.Common.LLM.LlmReasoningLevel>?> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).ReasoningLevels,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_ReasoningLevels((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReasoningLevels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("ReasoningLevels", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlySet<global::Taldenix.Inference.Common.LLM.LlmReasoningLevel>), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 8 sits between SupportsJsonObject and SupportsTemperature. A JSON null here
            // reaches the setter as a null reference, not as an empty set.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            // SupportsTemperature, slot 9. The getter casts its object argument to
            // LlmCapabilityOverrides, so calling it with any other type throws
            // InvalidCastException instead of returning a default.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsTemperature,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsTemperature((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsTemperature",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsTemperature", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 9 is followed, in order, by SupportsTopP, SupportsTopK, SupportsSeed and the
            // two penalty flags at slots 10 to 14.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            // SupportsTopP, slot 10. DeclaringType is LlmCapabilityOverrides in every record,
            // which matches the type the getter and setter casts assume.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsTopP,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsTopP((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsTopP",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsTopP", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 10 writes SupportsTopP after SupportsTemperature and before SupportsTopK.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            // SupportsTopK, slot 11. The lookup passes binder null, an empty parameter-type array
            // and null modifiers, so it only matches a plain, non-indexed property of that name
            // and type.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info11 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsTopK,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsTopK((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsTopK",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsTopK", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 11. Entries are not sorted by name: the serializer follows the indices, so
            // SupportsTopK is written before SupportsSeed.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            // SupportsSeed, slot 12. The trailing ! on GetProperty only asserts a non-null result
            // to the nullable checker; the lookup itself does not run until attributes are
            // requested.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info12 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsSeed,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsSeed((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsSeed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsSeed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 12 follows the same CreatePropertyInfo step as every other slot, with the same
            // options argument.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);
            // SupportsPresencePenalty, slot 13. Converter, IgnoreCondition and NumberHandling are
            // all unset here, so this member behaves exactly as the options dictate for
            // InferenceSupport? values.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info13 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsPresencePenalty,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsPresencePenalty((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsPresencePenalty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsPresencePenalty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 13 precedes SupportsFrequencyPenalty; together they fill slots 13 and 14 before
            // the first integer-valued member.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
            // SupportsFrequencyPenalty, slot 14. Write and read both go through the typed lambdas,
            // so the JSON key written is the one matched on read unless the options change between
            // calls.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info14 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsFrequencyPenalty,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsFrequencyPenalty((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsFrequencyPenalty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsFrequencyPenalty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 14 is the last InferenceSupport? entry before MaxStopSequences breaks the run.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
            // MaxStopSequences, slot 15, is an int?; typeof(int?) is the real Nullable<int>
            // runtime type. A JSON 4 sets 4 and a JSON null sets null. 3000000000 is above
            // int.MaxValue (2147483647) and cannot be read into it. Since NumberHandling is unset,
            // a quoted "4" is accepted only if the options allow numbers from strings.
            JsonPropertyInfoValues<int?> info15 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).MaxStopSequences,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_MaxStopSequences((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MaxStopSequences",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("MaxStopSequences", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 15 puts the integer between SupportsFrequencyPenalty and SupportsToolUse in the
            // written object.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);
            // SupportsToolUse, slot 16, returns to the InferenceSupport? pattern. Its setter
            // forwards to __set_LlmCapabilityOverrides_SupportsToolUse like every other slot.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info16 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsToolUse,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsToolUse((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsToolUse",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsToolUse", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 16 starts a run of InferenceSupport? entries that reaches slot 23.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info16);
            // SupportsAgentSessions, slot 17. Like every entry, it is written whether or not its
            // value is null, unless the options' default ignore condition says otherwise.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info17 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsAgentSessions,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsAgentSessions((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsAgentSessions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsAgentSessions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 17 is written right after SupportsToolUse.
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info17);
            // SupportsAgentToolUse, slot 18. It is a separate member from SupportsToolUse at slot
            // 16, with its own key and its own setter helper.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info18 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsAgentToolUse,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsAgentToolUse((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsAgentToolUse",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsAgentToolUse", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 18 lies between SupportsAgentSessions and SupportsAgentTurnInstructions.
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info18);
            // SupportsAgentTurnInstructions, slot 19. The name string and the typeof in the lookup
            // must name this same property; a mismatch would only surface when attributes are
            // requested.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info19 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsAgentTurnInstructions,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsAgentTurnInstructions((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsAgentTurnInstructions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsAgentTurnInstructions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 19 ends the three consecutive entries whose names begin with SupportsAgent.
            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info19);
            // SupportsPromptImages, slot 20. Missing from the JSON means no setter call; present
            // as null means a setter call with null. Callers reading the object cannot tell these
            // apart afterwards if the default value is also null.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info20 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsPromptImages,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsPromptImages((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsPromptImages",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsPromptImages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 20 precedes SupportsPromptDocuments.
            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info20);
            // SupportsPromptDocuments, slot 21. IsPublic true matches the lookup finding a public
            // property, although the lookup would also find a non-public one because it includes
            // NonPublic.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info21 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsPromptDocuments,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsPromptDocuments((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsPromptDocuments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsPromptDocuments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 21 is followed by the two tool-result flags at slots 22 and 23.
            properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info21);
            // SupportsToolResultImages, slot 22, follows the same nullable value-type pattern as
            // slot 0. The ! on value does not turn a null into a default value.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info22 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsToolResultImages,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsToolResultImages((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsToolResultImages",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsToolResultImages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 22 is written before SupportsToolResultDocuments.
            properties[22] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info22);
            // SupportsToolResultDocuments, slot 23, is the last InferenceSupport? before the
            // long-valued member.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info23 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsToolResultDocuments,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsToolResultDocuments((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsToolResultDocuments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsToolResultDocuments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 23 fills the 24th of 26 positions, leaving two slots to go.
            properties[23] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info23);
            // MaxContextTokens, slot 24, is a long?, so it holds integers up to
            // 9223372036854775807. A JSON 200000 reads as 200000. A fractional 1.5 cannot be read
            // into an integer type. Null clears the value through the setter.
            JsonPropertyInfoValues<long?> info24 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).MaxContextTokens,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_MaxContextTokens((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MaxContextTokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("MaxContextTokens", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Slot 24 places MaxContextTokens just before the final member.
            properties[24] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info24);
            // SupportsServiceTiers takes slot 25, the last index, so it is the final member
            // written for an LlmCapabilityOverrides object.
            JsonPropertyInfoValues<global::Taldenix.Inference.Common.InferenceSupport?> info25 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj).SupportsServiceTiers,
                Setter = static (obj, value) => __set_LlmCapabilityOverrides_SupportsServiceTiers((global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SupportsServiceTiers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides).GetProperty("SupportsServiceTiers", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Taldenix.Inference.Common.InferenceSupport?), global::System.Array.Empty<global::System.Type>(), null)!,
            };
            // Index 25 is the array length minus one. After this assignment every slot holds a
            // JsonPropertyInfo, and none is left null.
            properties[25] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info25);
            // The filled array goes back to the caller in index order, and that order is the
            // member order used when the object is serialized.
            return properties;
        }
    }
}
#pragma warning restore CS0618
