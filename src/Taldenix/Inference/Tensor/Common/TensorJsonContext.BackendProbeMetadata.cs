/*
 * Supplies System.Text.Json metadata for the tensor backend probe types: three enums, two objects
 * built through positional constructors, a nullable enum and an enum array. Each public accessor
 * asks Options for the type's info once, casts it and caches it. Each private Create_ method
 * builds that info. It first lets TryGetTypeInfoForRuntimeCustomConverter supply a result, and
 * otherwise assembles value, object or array metadata from explicit getters, setters and
 * constructor calls. For object types, the creator lambda, the property table and the constructor
 * parameter table must agree on parameter names, types and positions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.Common;

internal sealed partial class TensorJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the metadata for TensorBackendAvailabilityState: a converter-based value type, with
    /// no property table.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState> Create_TensorBackendAvailabilityState(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When this returns true, the info it hands back is used as is and the enum fallback below
        // is skipped, so a converter registered on the options takes precedence.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState> jsonTypeInfo))
        {
            // Fallback path: the library's default enum converter handles the value, which writes
            // the enum's underlying number unless the options change enum handling.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState>(options, (global::System.Text.Json.Serialization.JsonConverter)global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState>(options));
        }
        // Set on both paths, so the result is tagged with this context as its source even when the
        // custom-converter branch supplied it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Resolves through Options rather than calling Create_TensorBackendCandidateDiagnostic
    /// directly, so the options' resolver chain decides the metadata. The ??= caches the first
    /// non-null result in the backing field, and later reads skip the lookup.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic> TensorBackendCandidateDiagnostic
        => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic));

    /// <summary>
    /// Builds object metadata for TensorBackendCandidateDiagnostic, which is deserialized by
    /// calling its five-argument constructor rather than by setting properties on an empty
    /// instance.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic> Create_TensorBackendCandidateDiagnostic(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If this succeeds, none of the object description below is built; only the
        // OriginatingResolver tag is applied.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>()
            {
                // args is indexed by constructor position. The casts must follow the Position
                // values in TensorBackendCandidateDiagnosticCtorParamInit (0 CandidateId, 1 Phase,
                // 2 Code, 3 Message, 4 NativeStateMayRemain), or a value lands in the wrong
                // parameter or the cast fails.
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic((global::System.String)args[0], (global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase)args[1], (global::System.String)args[2], (global::System.String)args[3], (global::System.Boolean)args[4]),
                PropertyMetadataInitializer = _ => TensorBackendCandidateDiagnosticPropInit(options),
                ConstructorParameterMetadataInitializer = TensorBackendCandidateDiagnosticCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.String), typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Boolean)}, null),
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
            };
            // Combines the creator and both tables into the final type info for this record.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>(options, objectInfo);
            // A null NumberHandling means the type adds no override and the options' number
            // handling applies.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns one JsonPropertyInfo per serialized member. Their order in the array is the order
    /// the members are written in, barring explicit ordering attributes.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TensorBackendCandidateDiagnosticPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length must equal the number of entries filled below (indices 0 to 4); a slot left
        // unfilled would hold null.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
        // CandidateId: a string getter and setter. Because JsonPropertyName is null, the JSON name
        // comes from PropertyName after any naming policy on the options.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
        {
            // These flags describe the member as a public, non-virtual property, as opposed to a
            // field.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj).CandidateId,
            Setter = static (obj, value) => __set_TensorBackendCandidateDiagnostic_CandidateId((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj, value),
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "CandidateId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic).GetProperty("CandidateId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };
        // CandidateId gets no nullability flags below, so null is accepted for it in both
        // directions, in line with its constructor parameter being marked nullable.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
        // Phase is an enum-typed property; its values are written through the
        // TensorBackendProbePhase metadata resolved from the same options.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase>()
        {
            // Same shape as CandidateId's entry, with the getter and setter retargeted to Phase.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj).Phase,
            Setter = static (obj, value) => __set_TensorBackendCandidateDiagnostic_Phase((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj, value),
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Phase",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic).GetProperty("Phase", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Stored at index 1, so Phase is written after CandidateId.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase>(options, info1);
        // Code: a string property set up the same way as CandidateId, but marked non-nullable
        // below.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
        {
            // The getter reads Code directly; the setter goes through its __set_ helper with the
            // object cast to the record type.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj).Code,
            Setter = static (obj, value) => __set_TensorBackendCandidateDiagnostic_Code((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj, value),
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Code",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic).GetProperty("Code", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Index 2 follows Phase in output order.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);
        // With RespectNullableAnnotations enabled on the options, writing a null Code throws; with
        // it off, these flags have no effect.
        properties[2].IsGetNullable = false;
        // Likewise, reading a JSON null into Code fails under RespectNullableAnnotations; without
        // it, the null reaches the constructor.
        properties[2].IsSetNullable = false;
        // Message mirrors Code: a string property that the metadata declares non-nullable.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>()
        {
            // Same flag set as the other members; only the accessors, name and attribute lookup
            // differ.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj).Message,
            Setter = static (obj, value) => __set_TensorBackendCandidateDiagnostic_Message((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj, value),
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Message",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic).GetProperty("Message", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Index 3 places Message after Code in the written object.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
        // Non-nullable on write: a null Message is rejected only when the options respect nullable
        // annotations.
        properties[3].IsGetNullable = false;
        // Non-nullable on read, under the same option, matching IsNullable = false on the Message
        // constructor parameter.
        properties[3].IsSetNullable = false;
        // NativeStateMayRemain: a plain bool, so no nullability flags are needed.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>()
        {
            // Getter and setter use the bool type directly, so no boxing casts are needed in them.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj).NativeStateMayRemain,
            Setter = static (obj, value) => __set_TensorBackendCandidateDiagnostic_NativeStateMayRemain((global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic)obj, value),
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "NativeStateMayRemain",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic).GetProperty("NativeStateMayRemain", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
        };
        // The last of the five slots; the array is now fully populated.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info4);
        return properties;
    }

    /// <summary>
    /// Describes the five constructor parameters. Names must match the property names above for
    /// JSON values to be routed into the constructor, and Position must match the creator's args
    /// indices.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TensorBackendCandidateDiagnosticCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // CandidateId has no default, so an absent value passes null, unless the options
                // require constructor parameters to be present.
                Name = "CandidateId",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(global::System.String),
                IsNullable = true,
            },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // An enum cannot be null; if the JSON omits Phase, the constructor receives the
                // enum's zero value unless required parameters are enforced.
                Name = "Phase",
                ParameterType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // Declared non-nullable, tying in with the IsGetNullable/IsSetNullable flags set
                // on the Code property.
                Name = "Code",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(global::System.String),
                IsNullable = false,
            },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // Message follows the same non-nullable rule as Code at position 3.
                Name = "Message",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(global::System.String),
                IsNullable = false,
            },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // The only parameter with a declared default: a payload without
                // NativeStateMayRemain yields false, and it is never treated as missing.
                Name = "NativeStateMayRemain",
                ParameterType = typeof(global::System.Boolean),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
    };
    /// <summary>
    /// Cached accessor for TensorBackendDeviceCapability metadata, resolved through Options like
    /// the others.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability> TensorBackendDeviceCapability
        => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability));

    /// <summary>
    /// Builds object metadata for TensorBackendDeviceCapability, constructed from a backend kind
    /// and a three-state availability flag.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability> Create_TensorBackendDeviceCapability(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter-supplied info short-circuits the object description below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability> jsonTypeInfo))
        {
            // Describes construction through the two-argument constructor rather than through
            // property setters.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>()
            {
                // args[0] is the backend and args[1] the nullable availability. An absent or JSON
                // null IsAvailable arrives as null rather than false.
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability((global::Taldenix.Inference.Tensor.Common.TensorBackendKind)args[0], (global::System.Nullable<global::System.Boolean>)args[1]),
                PropertyMetadataInitializer = _ => TensorBackendDeviceCapabilityPropInit(options),
                ConstructorParameterMetadataInitializer = TensorBackendDeviceCapabilityCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind), typeof(global::System.Nullable<global::System.Boolean>)}, null),
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
            };
            // Produces the object info from the creator and the two tables.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>(options, objectInfo);
            // Null here defers number handling to the options.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }
        // Tags the result with this context regardless of which branch produced it.
        jsonTypeInfo.OriginatingResolver = this;
        // The caller receives info already bound to the options passed in.
        return jsonTypeInfo;
    }

    /// <summary>
    /// Two serialized members, written in the order Backend, then IsAvailable.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TensorBackendDeviceCapabilityPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Sized to the two entries assigned below.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
        // Backend is an enum property; its value is written with whatever TensorBackendKind
        // metadata the options resolve.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendKind> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>()
        {
            // Public, non-virtual property declared on TensorBackendDeviceCapability.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability)obj).Backend,
            Setter = static (obj, value) => __set_TensorBackendDeviceCapability_Backend((global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability)obj, value),
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Backend",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability).GetProperty("Backend", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Index 0 makes Backend the first member written.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>(options, info0);
        // IsAvailable is bool?, so it can be written as true, false or null.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Boolean>> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Boolean>>()
        {
            // Same flag set as Backend; only the accessors, type and name differ.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability)obj).IsAvailable,
            Setter = static (obj, value) => __set_TensorBackendDeviceCapability_IsAvailable((global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability)obj, value),
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "IsAvailable",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability).GetProperty("IsAvailable", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Boolean>), global::System.Array.Empty<global::System.Type>(), null),
        };
        // No nullability flags are set here because the value type already allows null.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Boolean>>(options, info1);
        // Returns the completed two-entry table.
        return properties;
    }

    /// <summary>
    /// Constructor parameter table for TensorBackendDeviceCapability; order and names must track
    /// the creator lambda and the property names.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TensorBackendDeviceCapabilityCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // Position 0, non-nullable: the backend enum has no null form.
                Name = "Backend",
                ParameterType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // Position 1, nullable with a null default, so missing availability stays unknown
                // instead of becoming false.
                Name = "IsAvailable",
                ParameterType = typeof(global::System.Nullable<global::System.Boolean>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(global::System.Nullable<global::System.Boolean>),
                IsNullable = true,
            },
    };
    /// <summary>
    /// Cached accessor for the TensorBackendKind enum metadata.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind> TensorBackendKind
        => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind));

    /// <summary>
    /// Enum metadata for TensorBackendKind. Used directly and as the element type for the nullable
    /// and array forms below.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind> Create_TensorBackendKind(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Gives an options-registered converter the first chance to handle this enum.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind> jsonTypeInfo))
        {
            // Otherwise the library's default enum converter is used, which writes the numeric
            // value unless the options say otherwise.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>(options, (global::System.Text.Json.Serialization.JsonConverter)global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>(options));
        }
        // Tags the result as coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        // The caller receives info already bound to the options passed in.
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached accessor for TensorBackendKind?, resolved and cast the same way as the non-nullable
    /// form.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind?> NullableTensorBackendKind
        => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind?>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind?));

    /// <summary>
    /// Metadata for the nullable enum, built by wrapping the plain enum's converter.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind?> Create_NullableTensorBackendKind(global::System.Text.Json.JsonSerializerOptions options)
    {
        // As elsewhere, a converter found through the options wins over the wrapper built below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendKind?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind?> jsonTypeInfo))
        {
            // The nullable converter reads JSON null as null and hands any other token to
            // TensorBackendKind's converter from the same options. Example: null gives null, while
            // a numeric token goes through the enum converter.
            global::System.Text.Json.Serialization.JsonConverter underlyingConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>(options);
            // Wraps that converter as value metadata for TensorBackendKind?.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind?>(options, underlyingConverter);
        }
        // Tags the result with this context on either path.
        jsonTypeInfo.OriginatingResolver = this;
        // The caller receives info already bound to the options passed in.
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached accessor for TensorBackendKind[] metadata.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]> TensorBackendKindArray
        => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]));

    /// <summary>
    /// Builds array metadata. Elements are handled by the TensorBackendKind info the options
    /// resolve, so an enum converter change also affects array elements.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]> Create_TensorBackendKindArray(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for the array type itself, found through the options, takes precedence over
        // the element-wise array handling.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]> jsonTypeInfo))
        {
            // Arrays need no creator or property table; only polymorphism settings are supplied.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]>()
            {
                // Empty polymorphism options: no type discriminators are read or written for the
                // array.
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
            };
            // An empty JSON array yields a zero-length array, and JSON null yields a null
            // reference.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>(options, collectionInfo);
            // No number-handling override at the array level; the options decide.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }
        // Tags the array info with this context.
        jsonTypeInfo.OriginatingResolver = this;
        // The caller receives info already bound to the options passed in.
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached accessor for TensorBackendProbePhase, the enum type behind the diagnostic's Phase
    /// property.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase> TensorBackendProbePhase
        => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase));

    /// <summary>
    /// Enum metadata for TensorBackendProbePhase, built the same way as the other enums.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase> Create_TensorBackendProbePhase(global::System.Text.Json.JsonSerializerOptions options)
    {
        // An options-supplied converter is preferred when present.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase> jsonTypeInfo))
        {
            // Default enum conversion, so Phase values are written as their underlying numbers
            // unless enum handling is changed on the options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase>(options, (global::System.Text.Json.Serialization.JsonConverter)global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase>(options));
        }
        // Tags the result as coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        // The caller receives info already bound to the options passed in.
        return jsonTypeInfo;
    }
    /// <summary>
    /// Cached accessor for TensorBackendProbeRequest. The cast assumes that the info Options
    /// returns for this type is typed as JsonTypeInfo&lt;TensorBackendProbeRequest&gt;.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbeRequest> TensorBackendProbeRequest
        => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbeRequest>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendProbeRequest));
}
