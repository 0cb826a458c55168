/*
 * Supplies JSON type metadata for the tensor runtime's persisted state types by acting as both a
 * JsonSerializerContext and an IJsonTypeInfoResolver. The explicit resolver method maps each
 * supported type to its Create_ factory and returns null for any other type. The public
 * GetTypeInfo override and the StringArray property go through Options, which consults this
 * resolver and caches what it returns. Each factory first checks the options' converter list, so a
 * converter registered at runtime for a type replaces the built-in metadata. Every JsonTypeInfo
 * produced is stamped with this context as its originating resolver.
 */
namespace Taldenix.Inference.Tensor.Common;

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

/// <summary>
/// Source-generated JSON sidecars for tensor runtime state.
/// </summary>
internal sealed partial class TensorJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Resolves string[] metadata through Options only on first access and keeps it in the backing
    /// field, so later reads skip the lookup; the cast holds because Options answers with metadata
    /// for the exact type requested.
    /// </summary>
    public JsonTypeInfo<string[]> StringArray => _StringArray ??= (JsonTypeInfo<string[]>)Options.GetTypeInfo(typeof(string[]));

    /// <summary>
    /// Builds string[] metadata in one of two ways: a converter registered in options wins,
    /// otherwise array metadata is assembled from the string element type.
    /// </summary>
    private JsonTypeInfo<string[]> Create_StringArray(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string[]>(options, out JsonTypeInfo<string[]> jsonTypeInfo))
        {
            // With no SerializeHandler supplied, the serializer uses its general array path for
            // both reading and writing instead of a fast-path writer.
            JsonCollectionInfoValues<string[]> objectInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions(),
                TypeClassifierFactory = null
            };

            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<string>(options, objectInfo);
            // A null NumberHandling adds no per-type override, so the options' own number handling
            // applies.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both paths, including the converter-backed one, so the metadata always reports
        // this context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// GeneratedSerializerOptions exposes the shared default instance, which s_defaultOptions
    /// builds with library defaults only.
    /// </summary>
    protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;
    private static readonly JsonSerializerOptions s_defaultOptions = new();

    /// <summary>
    /// Default is bound to a copy of s_defaultOptions, so attaching the context to its options
    /// leaves the shared instance itself untouched.
    /// </summary>
    public static TensorJsonContext Default { get; } = new TensorJsonContext(new JsonSerializerOptions(s_defaultOptions));
    public TensorJsonContext() : base(null) { }
    /// <summary>
    /// The supplied options are handed to the base context, which lets lookups through Options
    /// reach this resolver.
    /// </summary>
    public TensorJsonContext(JsonSerializerOptions options) : base(options) { }

    /// <summary>
    /// On true, the out value wraps the runtime converter as opaque value metadata; on false it is
    /// null and the caller must build the default metadata itself.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        jsonTypeInfo = null!;
        return false;
    }

    /// <summary>
    /// Scans Converters in registration order and returns the first one that claims the type, so if
    /// two converters both accept string[], the one added earlier is used; null entries are
    /// skipped.
    /// </summary>
    private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            JsonConverter? converter = options.Converters[i];
            if (converter != null && converter.CanConvert(type))
            {
                // Validation is turned off here because CanConvert was checked on the line above.
                return ExpandConverter(type, converter, options, validateCanConvert: false);
            }
        }

        return null;
    }

    /// <summary>
    /// A plain converter is returned unchanged, while a factory is asked for a concrete converter
    /// for the type. A factory that returns null or another factory is rejected with
    /// InvalidOperationException rather than being expanded again.
    /// </summary>
    private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
    {
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
        }

        if (converter is JsonConverterFactory factory)
        {
            converter = factory.CreateConverter(type, options);
            if (converter is null || converter is JsonConverterFactory)
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
        }

        return converter;
    }

    /// <summary>
    /// Routing through Options means results are cached per options instance and the resolver chain
    /// is honoured; when no metadata exists, TryGetTypeInfo leaves typeInfo null and that null is
    /// returned.
    /// </summary>
    public override JsonTypeInfo? GetTypeInfo(Type type)
    {
        Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
        return typeInfo;
    }

    /// <summary>
    /// Matching uses exact Type equality, so a derived type or a different collection shape gets
    /// null. For example, List&lt;string&gt; is not served by the IReadOnlyList&lt;string&gt;
    /// entry. Nullable forms have their own entries: bool? goes to Create_NullableBoolean, not
    /// Create_Boolean.
    /// </summary>
    JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        if (type == typeof(bool)) return Create_Boolean(options);
        if (type == typeof(bool?)) return Create_NullableBoolean(options);
        if (type == typeof(global::Taldenix.Inference.Common.Setup.SetupChangeIntent)) return Create_SetupChangeIntent(options);
        if (type == typeof(global::Taldenix.Inference.Common.Setup.SetupConfigurationIdentity)) return Create_SetupConfigurationIdentity(options);
        if (type == typeof(PersistedArtifact)) return Create_PersistedArtifact(options);
        if (type == typeof(PersistedModelManifest)) return Create_PersistedModelManifest(options);
        if (type == typeof(TensorArtifactProvenance)) return Create_TensorArtifactProvenance(options);
        if (type == typeof(TensorBackendAvailability)) return Create_TensorBackendAvailability(options);
        if (type == typeof(TensorBackendAvailabilityState)) return Create_TensorBackendAvailabilityState(options);
        if (type == typeof(TensorBackendCandidateDiagnostic)) return Create_TensorBackendCandidateDiagnostic(options);
        if (type == typeof(TensorBackendDeviceCapability)) return Create_TensorBackendDeviceCapability(options);
        if (type == typeof(TensorBackendKind)) return Create_TensorBackendKind(options);
        if (type == typeof(TensorBackendKind?)) return Create_NullableTensorBackendKind(options);
        if (type == typeof(TensorBackendKind[])) return Create_TensorBackendKindArray(options);
        if (type == typeof(TensorBackendProbePhase)) return Create_TensorBackendProbePhase(options);
        if (type == typeof(TensorBackendProbeRequest)) return Create_TensorBackendProbeRequest(options);
        if (type == typeof(TensorCapability)) return Create_TensorCapability(options);
        if (type == typeof(TensorEngineState)) return Create_TensorEngineState(options);
        if (type == typeof(TensorExpertPlacement)) return Create_TensorExpertPlacement(options);
        if (type == typeof(TensorFingerprintArtifact)) return Create_TensorFingerprintArtifact(options);
        if (type == typeof(TensorFingerprintArtifact[])) return Create_TensorFingerprintArtifactArray(options);
        if (type == typeof(TensorManifestFingerprint)) return Create_TensorManifestFingerprint(options);
        if (type == typeof(TensorModelArtifactDefinition)) return Create_TensorModelArtifactDefinition(options);
        if (type == typeof(TensorModelKey)) return Create_TensorModelKey(options);
        if (type == typeof(TensorModelObservation)) return Create_TensorModelObservation(options);
        if (type == typeof(TensorModelPackDefinition)) return Create_TensorModelPackDefinition(options);
        if (type == typeof(TensorModelPackState)) return Create_TensorModelPackState(options);
        if (type == typeof(TensorModelPackStatus)) return Create_TensorModelPackStatus(options);
        if (type == typeof(TensorNativeCandidate)) return Create_TensorNativeCandidate(options);
        if (type == typeof(TensorNativeCandidatePresence)) return Create_TensorNativeCandidatePresence(options);
        if (type == typeof(TensorRuntimeBackendIdentity)) return Create_TensorRuntimeBackendIdentity(options);
        if (type == typeof(TensorRuntimeCandidate)) return Create_TensorRuntimeCandidate(options);
        if (type == typeof(TensorRuntimeNativeFile)) return Create_TensorRuntimeNativeFile(options);
        if (type == typeof(TensorRuntimePlan)) return Create_TensorRuntimePlan(options);
        if (type == typeof(TensorRuntimeState)) return Create_TensorRuntimeState(options);
        if (type == typeof(TensorSetupChanges)) return Create_TensorSetupChanges(options);
        if (type == typeof(TensorSetupConfiguration)) return Create_TensorSetupConfiguration(options);
        if (type == typeof(TensorSharpBuildIdentity)) return Create_TensorSharpBuildIdentity(options);
        if (type == typeof(IReadOnlyList<PersistedArtifact>)) return Create_IReadOnlyListPersistedArtifact(options);
        if (type == typeof(IReadOnlyList<TensorBackendCandidateDiagnostic>)) return Create_IReadOnlyListTensorBackendCandidateDiagnostic(options);
        if (type == typeof(IReadOnlyList<TensorBackendDeviceCapability>)) return Create_IReadOnlyListTensorBackendDeviceCapability(options);
        if (type == typeof(IReadOnlyList<TensorModelArtifactDefinition>)) return Create_IReadOnlyListTensorModelArtifactDefinition(options);
        if (type == typeof(IReadOnlyList<TensorNativeCandidate>)) return Create_IReadOnlyListTensorNativeCandidate(options);
        if (type == typeof(IReadOnlyList<TensorNativeCandidatePresence>)) return Create_IReadOnlyListTensorNativeCandidatePresence(options);
        if (type == typeof(IReadOnlyList<TensorRuntimeCandidate>)) return Create_IReadOnlyListTensorRuntimeCandidate(options);
        if (type == typeof(IReadOnlyList<TensorRuntimeNativeFile>)) return Create_IReadOnlyListTensorRuntimeNativeFile(options);
        if (type == typeof(IReadOnlyList<global::System.Uri>)) return Create_IReadOnlyListUri(options);
        if (type == typeof(IReadOnlyList<string>)) return Create_IReadOnlyListString(options);
        if (type == typeof(IReadOnlySet<TensorBackendKind>)) return Create_IReadOnlySetTensorBackendKind(options);
        if (type == typeof(System.DateTimeOffset)) return Create_DateTimeOffset(options);
        if (type == typeof(System.Guid)) return Create_Guid(options);
        if (type == typeof(System.Uri)) return Create_Uri(options);
        if (type == typeof(int)) return Create_Int32(options);
        if (type == typeof(long)) return Create_Int64(options);
        if (type == typeof(string)) return Create_String(options);
        if (type == typeof(string[])) return Create_StringArray(options);
        // Null tells the caller that this resolver has no metadata for the type.
        return null;
    }
}
