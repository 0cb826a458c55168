#pragma warning disable
namespace Taldenix.Inference.Tensor.Common
{
    using global::System.Text.Json.Serialization.Metadata;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;

    // Metadata mode means the context supplies only JsonTypeInfo descriptions of each type's
    // shape, and System.Text.Json's own converters walk those descriptions when reading or
    // writing. The JsonSerializable attributes name fourteen root types. Types reached only
    // through root properties, such as TensorModelKey or PersistedArtifact, still get cache fields
    // below. A new top-level type handed to the serializer with this resolver needs its own
    // attribute here, because the context has no metadata for a type it was never given.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorSetupConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorSetupChanges))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorModelPackDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorModelPackStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorModelObservation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorBackendProbeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorBackendAvailability))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorRuntimeNativeFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorRuntimeCandidate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorRuntimePlan))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorRuntimeBackendIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(PersistedModelManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TensorManifestFingerprint))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class TensorJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Selects public and non-public instance members together and leaves out statics. For
        // example, a private instance field and a public instance property both match, while a
        // static property does not.
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance;

        // Each JsonTypeInfo field caches the metadata for one exact type and stays null until that
        // metadata is first built. There is one field per type, not per property. For example, the
        // four properties typed TensorModelKey (Model on TensorSetupConfiguration and
        // TensorModelObservation, Key on TensorModelPackDefinition and TensorModelPackStatus) have
        // the single field _TensorModelKey for their type.
        private JsonTypeInfo<bool>? _Boolean;
        // bool and bool? are separate types to System.Text.Json, so each has its own field.
        // NativeStateMayRemain and RequiresUnload are plain bool, where a JSON null cannot be
        // read. IsAvailable and IsInstalled are bool?, where a JSON null becomes null and stays
        // distinct from false.
        private JsonTypeInfo<bool?>? _NullableBoolean;
        // SetupChangeIntent and SetupConfigurationIdentity come from the
        // Taldenix.Inference.Common.Setup namespace rather than this one. They are reached through
        // TensorSetupChanges.Identity, whose type is SetupConfigurationIdentity, and that type's
        // Intent property.
        private JsonTypeInfo<global::Taldenix.Inference.Common.Setup.SetupChangeIntent>? _SetupChangeIntent;
        private JsonTypeInfo<global::Taldenix.Inference.Common.Setup.SetupConfigurationIdentity>? _SetupConfigurationIdentity;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.PersistedArtifact>? _PersistedArtifact;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.PersistedModelManifest>? _PersistedModelManifest;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorArtifactProvenance>? _TensorArtifactProvenance;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability>? _TensorBackendAvailability;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState>? _TensorBackendAvailabilityState;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>? _TensorBackendCandidateDiagnostic;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>? _TensorBackendDeviceCapability;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>? _TensorBackendKind;
        // The nullable enum needs its own field next to the plain one because
        // TensorModelObservation.Backend is declared TensorBackendKind?, so an observation can
        // carry no backend. The Backend properties on TensorSetupConfiguration,
        // TensorBackendDeviceCapability, TensorRuntimeBackendIdentity and TensorRuntimeCandidate
        // are all non-nullable.
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind?>? _NullableTensorBackendKind;
        // TensorBackendKind is cached in two collection shapes: this array for
        // TensorManifestFingerprint.Backends, and an IReadOnlySet further down for
        // TensorModelPackDefinition.SupportedBackends. Changing either property's collection type
        // means a different cache field and a different accessor signature.
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendKind[]>? _TensorBackendKindArray;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase>? _TensorBackendProbePhase;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendProbeRequest>? _TensorBackendProbeRequest;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorCapability>? _TensorCapability;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorEngineState>? _TensorEngineState;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorExpertPlacement>? _TensorExpertPlacement;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact>? _TensorFingerprintArtifact;
        // The array form matches TensorManifestFingerprint.Artifacts, while the single-element
        // field above describes each entry in it.
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact[]>? _TensorFingerprintArtifactArray;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint>? _TensorManifestFingerprint;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition>? _TensorModelArtifactDefinition;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorModelKey>? _TensorModelKey;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorModelObservation>? _TensorModelObservation;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition>? _TensorModelPackDefinition;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorModelPackState>? _TensorModelPackState;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorModelPackStatus>? _TensorModelPackStatus;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorNativeCandidate>? _TensorNativeCandidate;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorNativeCandidatePresence>? _TensorNativeCandidatePresence;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorRuntimeBackendIdentity>? _TensorRuntimeBackendIdentity;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorRuntimeCandidate>? _TensorRuntimeCandidate;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorRuntimeNativeFile>? _TensorRuntimeNativeFile;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorRuntimePlan>? _TensorRuntimePlan;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorRuntimeState>? _TensorRuntimeState;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorSetupChanges>? _TensorSetupChanges;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorSetupConfiguration>? _TensorSetupConfiguration;
        private JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorSharpBuildIdentity>? _TensorSharpBuildIdentity;
        // Read-only list interfaces are cached apart from the element types they hold. For
        // example, _IReadOnlyListPersistedArtifact describes PersistedModelManifest.Artifacts,
        // while _PersistedArtifact describes each entry. When deserializing an interface-typed
        // property, System.Text.Json has to pick a concrete collection, so these properties
        // receive an instance the library chooses.
        private JsonTypeInfo<IReadOnlyList<global::Taldenix.Inference.Tensor.Common.PersistedArtifact>>? _IReadOnlyListPersistedArtifact;
        private JsonTypeInfo<IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>>? _IReadOnlyListTensorBackendCandidateDiagnostic;
        private JsonTypeInfo<IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>>? _IReadOnlyListTensorBackendDeviceCapability;
        private JsonTypeInfo<IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition>>? _IReadOnlyListTensorModelArtifactDefinition;
        private JsonTypeInfo<IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorNativeCandidate>>? _IReadOnlyListTensorNativeCandidate;
        private JsonTypeInfo<IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorNativeCandidatePresence>>? _IReadOnlyListTensorNativeCandidatePresence;
        private JsonTypeInfo<IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorRuntimeCandidate>>? _IReadOnlyListTensorRuntimeCandidate;
        private JsonTypeInfo<IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorRuntimeNativeFile>>? _IReadOnlyListTensorRuntimeNativeFile;
        // Both of these list fields are needed because two properties named Sources differ in
        // type. TensorModelArtifactDefinition.Sources is IReadOnlyList<Uri>, while
        // TensorFingerprintArtifact.Sources is string[]. Moving data between the two means
        // converting each string to a Uri or back.
        private JsonTypeInfo<IReadOnlyList<global::System.Uri>>? _IReadOnlyListUri;
        private JsonTypeInfo<IReadOnlyList<string>>? _IReadOnlyListString;
        // This set is the form used by TensorModelPackDefinition.SupportedBackends. Unlike the
        // array in TensorManifestFingerprint.Backends, a set has no defined order and holds each
        // backend kind at most once.
        private JsonTypeInfo<IReadOnlySet<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>>? _IReadOnlySetTensorBackendKind;
        // Leaf types reached by the properties below include DateTimeOffset for
        // TensorModelObservation.ObservedAt, Uri for Origin and ProjectUri, int for
        // AcceleratorLayers and Layers, long for Length and Size, and string for most identifiers,
        // paths and hashes.
        private JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private JsonTypeInfo<global::System.Guid>? _Guid;
        private JsonTypeInfo<global::System.Uri>? _Uri;
        private JsonTypeInfo<int>? _Int32;
        // Length and Size are long. A JSON number such as 5000000000, above int's maximum of
        // 2147483647, therefore reads without overflow, whereas an int property would reject the
        // same value.
        private JsonTypeInfo<long>? _Int64;
        private JsonTypeInfo<string>? _String;
        private JsonTypeInfo<string[]>? _StringArray;

        // Each UnsafeAccessor binds at run time to the instance method named by Name on the type
        // of its first parameter, here the property setter set_Intent, and calls it even when that
        // setter is non-public. The C# name of each extern is free, which is why several can
        // target set_Role or set_Revision on different types. If no setter with that name and
        // exact parameter type exists, the call throws MissingMethodException rather than failing
        // at build time.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Intent")]
        extern static void __set_SetupConfigurationIdentity_Intent(global::Taldenix.Inference.Common.Setup.SetupConfigurationIdentity obj, global::Taldenix.Inference.Common.Setup.SetupChangeIntent value);

        // The value parameter must match the property's type exactly, so Id and ExpectedVersion
        // stay in step with string properties on SetupConfigurationIdentity; retyping either
        // property leaves its accessor matching nothing.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Id")]
        extern static void __set_SetupConfigurationIdentity_Id(global::Taldenix.Inference.Common.Setup.SetupConfigurationIdentity obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ExpectedVersion")]
        extern static void __set_SetupConfigurationIdentity_ExpectedVersion(global::Taldenix.Inference.Common.Setup.SetupConfigurationIdentity obj, string value);

        // PersistedArtifact, TensorFingerprintArtifact and TensorModelArtifactDefinition each
        // carry Role, RelativePath, Length and Sha256. Each still has its own four accessors,
        // since an accessor targets only the declared type of its first parameter and cannot be
        // shared across unrelated types.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Role")]
        extern static void __set_PersistedArtifact_Role(global::Taldenix.Inference.Tensor.Common.PersistedArtifact obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_RelativePath")]
        extern static void __set_PersistedArtifact_RelativePath(global::Taldenix.Inference.Tensor.Common.PersistedArtifact obj, string value);

        // Length is set through a long parameter. Widening or narrowing the property on the model
        // requires the same change here.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Length")]
        extern static void __set_PersistedArtifact_Length(global::Taldenix.Inference.Tensor.Common.PersistedArtifact obj, long value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Sha256")]
        extern static void __set_PersistedArtifact_Sha256(global::Taldenix.Inference.Tensor.Common.PersistedArtifact obj, string value);

        // PersistedModelManifest holds ModelId and Revision as two plain strings beside its
        // artifact list, not as a TensorModelKey as the setup, pack and observation types do.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ModelId")]
        extern static void __set_PersistedModelManifest_ModelId(global::Taldenix.Inference.Tensor.Common.PersistedModelManifest obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Revision")]
        extern static void __set_PersistedModelManifest_Revision(global::Taldenix.Inference.Tensor.Common.PersistedModelManifest obj, string value);

        // The parameter is the IReadOnlyList interface, exactly as the property declares it. An
        // accessor declared with List<PersistedArtifact> or an array would not match the setter.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Artifacts")]
        extern static void __set_PersistedModelManifest_Artifacts(global::Taldenix.Inference.Tensor.Common.PersistedModelManifest obj, IReadOnlyList<global::Taldenix.Inference.Tensor.Common.PersistedArtifact> value);

        // TensorArtifactProvenance is the value assigned by both
        // TensorFingerprintArtifact.Provenance and TensorModelArtifactDefinition.Provenance. Its
        // Origin is a Uri, while Repository, Revision, Path and License are strings.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Origin")]
        extern static void __set_TensorArtifactProvenance_Origin(global::Taldenix.Inference.Tensor.Common.TensorArtifactProvenance obj, global::System.Uri value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Repository")]
        extern static void __set_TensorArtifactProvenance_Repository(global::Taldenix.Inference.Tensor.Common.TensorArtifactProvenance obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Revision")]
        extern static void __set_TensorArtifactProvenance_Revision(global::Taldenix.Inference.Tensor.Common.TensorArtifactProvenance obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Path")]
        extern static void __set_TensorArtifactProvenance_Path(global::Taldenix.Inference.Tensor.Common.TensorArtifactProvenance obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_License")]
        extern static void __set_TensorArtifactProvenance_License(global::Taldenix.Inference.Tensor.Common.TensorArtifactProvenance obj, string value);

        // TensorBackendCandidateDiagnostic holds CandidateId, Code and Message as strings and
        // Phase as a TensorBackendProbePhase enum value.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_CandidateId")]
        extern static void __set_TensorBackendCandidateDiagnostic_CandidateId(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Phase")]
        extern static void __set_TensorBackendCandidateDiagnostic_Phase(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic obj, global::Taldenix.Inference.Tensor.Common.TensorBackendProbePhase value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Code")]
        extern static void __set_TensorBackendCandidateDiagnostic_Code(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Message")]
        extern static void __set_TensorBackendCandidateDiagnostic_Message(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic obj, string value);

        // NativeStateMayRemain takes a non-nullable bool, so a JSON null cannot reach this setter.
        // This differs from the bool? flags on TensorBackendDeviceCapability and
        // TensorNativeCandidatePresence.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_NativeStateMayRemain")]
        extern static void __set_TensorBackendCandidateDiagnostic_NativeStateMayRemain(global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic obj, bool value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Backend")]
        extern static void __set_TensorBackendDeviceCapability_Backend(global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability obj, global::Taldenix.Inference.Tensor.Common.TensorBackendKind value);

        // IsAvailable takes bool?, giving three states: true, false, and null, which a JSON null
        // produces and this accessor passes through unchanged.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_IsAvailable")]
        extern static void __set_TensorBackendDeviceCapability_IsAvailable(global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability obj, bool? value);

        // AcceleratorLayers and Layers are both int, each accepting values from -2147483648 to
        // 2147483647. Nothing in these accessors relates one to the other or rejects negatives.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_AcceleratorLayers")]
        extern static void __set_TensorExpertPlacement_AcceleratorLayers(global::Taldenix.Inference.Tensor.Common.TensorExpertPlacement obj, int value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Layers")]
        extern static void __set_TensorExpertPlacement_Layers(global::Taldenix.Inference.Tensor.Common.TensorExpertPlacement obj, int value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Role")]
        extern static void __set_TensorFingerprintArtifact_Role(global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_RelativePath")]
        extern static void __set_TensorFingerprintArtifact_RelativePath(global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Length")]
        extern static void __set_TensorFingerprintArtifact_Length(global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact obj, long value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Sha256")]
        extern static void __set_TensorFingerprintArtifact_Sha256(global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact obj, string value);

        // Provenance is a nested object rather than flat strings, so its content is read and
        // written through TensorArtifactProvenance's own metadata.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Provenance")]
        extern static void __set_TensorFingerprintArtifact_Provenance(global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact obj, global::Taldenix.Inference.Tensor.Common.TensorArtifactProvenance value);

        // Sources here is string[]. The TensorModelArtifactDefinition accessor further down sets a
        // same-named property typed IReadOnlyList<Uri>, so each type has its own signature.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Sources")]
        extern static void __set_TensorFingerprintArtifact_Sources(global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact obj, string[] value);

        // TensorManifestFingerprint combines identifying strings with a TensorCapability, an array
        // of backend kinds and an array of fingerprint artifacts. Arrays keep entries in the order
        // they appear in the JSON.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_SourceId")]
        extern static void __set_TensorManifestFingerprint_SourceId(global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Repository")]
        extern static void __set_TensorManifestFingerprint_Repository(global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Variant")]
        extern static void __set_TensorManifestFingerprint_Variant(global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Architecture")]
        extern static void __set_TensorManifestFingerprint_Architecture(global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Capability")]
        extern static void __set_TensorManifestFingerprint_Capability(global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint obj, global::Taldenix.Inference.Tensor.Common.TensorCapability value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Backends")]
        extern static void __set_TensorManifestFingerprint_Backends(global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint obj, global::Taldenix.Inference.Tensor.Common.TensorBackendKind[] value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Artifacts")]
        extern static void __set_TensorManifestFingerprint_Artifacts(global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint obj, global::Taldenix.Inference.Tensor.Common.TensorFingerprintArtifact[] value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Role")]
        extern static void __set_TensorModelArtifactDefinition_Role(global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_RelativePath")]
        extern static void __set_TensorModelArtifactDefinition_RelativePath(global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Length")]
        extern static void __set_TensorModelArtifactDefinition_Length(global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition obj, long value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Sha256")]
        extern static void __set_TensorModelArtifactDefinition_Sha256(global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Sources")]
        extern static void __set_TensorModelArtifactDefinition_Sources(global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition obj, IReadOnlyList<global::System.Uri> value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Provenance")]
        extern static void __set_TensorModelArtifactDefinition_Provenance(global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition obj, global::Taldenix.Inference.Tensor.Common.TensorArtifactProvenance value);

        // TensorModelKey pairs ModelId with Revision. The same key type is assigned to Model on
        // TensorSetupConfiguration and TensorModelObservation, and to Key on
        // TensorModelPackDefinition and TensorModelPackStatus.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ModelId")]
        extern static void __set_TensorModelKey_ModelId(global::Taldenix.Inference.Tensor.Common.TensorModelKey obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Revision")]
        extern static void __set_TensorModelKey_Revision(global::Taldenix.Inference.Tensor.Common.TensorModelKey obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Model")]
        extern static void __set_TensorModelObservation_Model(global::Taldenix.Inference.Tensor.Common.TensorModelObservation obj, global::Taldenix.Inference.Tensor.Common.TensorModelKey value);

        // The parameter is TensorBackendKind?, matching the nullable property, so null passes
        // through to record an observation without a backend.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Backend")]
        extern static void __set_TensorModelObservation_Backend(global::Taldenix.Inference.Tensor.Common.TensorModelObservation obj, global::Taldenix.Inference.Tensor.Common.TensorBackendKind? value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_State")]
        extern static void __set_TensorModelObservation_State(global::Taldenix.Inference.Tensor.Common.TensorModelObservation obj, global::Taldenix.Inference.Tensor.Common.TensorEngineState value);

        // ObservedAt is a DateTimeOffset, which keeps the UTC offset with the time. Two values
        // written with different offsets still compare by the instant they denote.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ObservedAt")]
        extern static void __set_TensorModelObservation_ObservedAt(global::Taldenix.Inference.Tensor.Common.TensorModelObservation obj, global::System.DateTimeOffset value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ExpertPlacement")]
        extern static void __set_TensorModelObservation_ExpertPlacement(global::Taldenix.Inference.Tensor.Common.TensorModelObservation obj, global::Taldenix.Inference.Tensor.Common.TensorExpertPlacement value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Key")]
        extern static void __set_TensorModelPackDefinition_Key(global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition obj, global::Taldenix.Inference.Tensor.Common.TensorModelKey value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Capability")]
        extern static void __set_TensorModelPackDefinition_Capability(global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition obj, global::Taldenix.Inference.Tensor.Common.TensorCapability value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_RuntimeArchitecture")]
        extern static void __set_TensorModelPackDefinition_RuntimeArchitecture(global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_License")]
        extern static void __set_TensorModelPackDefinition_License(global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ProjectUri")]
        extern static void __set_TensorModelPackDefinition_ProjectUri(global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition obj, global::System.Uri value);

        // SupportedBackends takes the IReadOnlySet interface, the same shape
        // _IReadOnlySetTensorBackendKind caches.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_SupportedBackends")]
        extern static void __set_TensorModelPackDefinition_SupportedBackends(global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition obj, IReadOnlySet<global::Taldenix.Inference.Tensor.Common.TensorBackendKind> value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Artifacts")]
        extern static void __set_TensorModelPackDefinition_Artifacts(global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition obj, IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorModelArtifactDefinition> value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Key")]
        extern static void __set_TensorModelPackStatus_Key(global::Taldenix.Inference.Tensor.Common.TensorModelPackStatus obj, global::Taldenix.Inference.Tensor.Common.TensorModelKey value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_State")]
        extern static void __set_TensorModelPackStatus_State(global::Taldenix.Inference.Tensor.Common.TensorModelPackStatus obj, global::Taldenix.Inference.Tensor.Common.TensorModelPackState value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Detail")]
        extern static void __set_TensorModelPackStatus_Detail(global::Taldenix.Inference.Tensor.Common.TensorModelPackStatus obj, string value);

        // TensorNativeCandidate holds Id, AbsoluteBridgePath, Variant and TargetRid as strings,
        // plus a nested TensorSharpBuildIdentity in Build. TensorRuntimeCandidate.Identity is of
        // this type.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Id")]
        extern static void __set_TensorNativeCandidate_Id(global::Taldenix.Inference.Tensor.Common.TensorNativeCandidate obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_AbsoluteBridgePath")]
        extern static void __set_TensorNativeCandidate_AbsoluteBridgePath(global::Taldenix.Inference.Tensor.Common.TensorNativeCandidate obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Variant")]
        extern static void __set_TensorNativeCandidate_Variant(global::Taldenix.Inference.Tensor.Common.TensorNativeCandidate obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Build")]
        extern static void __set_TensorNativeCandidate_Build(global::Taldenix.Inference.Tensor.Common.TensorNativeCandidate obj, global::Taldenix.Inference.Tensor.Common.TensorSharpBuildIdentity value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_TargetRid")]
        extern static void __set_TensorNativeCandidate_TargetRid(global::Taldenix.Inference.Tensor.Common.TensorNativeCandidate obj, string value);

        // TensorNativeCandidatePresence refers to a candidate only by its CandidateId string, not
        // by holding the TensorNativeCandidate object, and its IsInstalled is bool?.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_CandidateId")]
        extern static void __set_TensorNativeCandidatePresence_CandidateId(global::Taldenix.Inference.Tensor.Common.TensorNativeCandidatePresence obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_IsInstalled")]
        extern static void __set_TensorNativeCandidatePresence_IsInstalled(global::Taldenix.Inference.Tensor.Common.TensorNativeCandidatePresence obj, bool? value);

        // TensorRuntimeBackendIdentity repeats Build, TargetRid and Variant as found on
        // TensorNativeCandidate, and adds a Backend kind and a CandidateId string.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Backend")]
        extern static void __set_TensorRuntimeBackendIdentity_Backend(global::Taldenix.Inference.Tensor.Common.TensorRuntimeBackendIdentity obj, global::Taldenix.Inference.Tensor.Common.TensorBackendKind value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Build")]
        extern static void __set_TensorRuntimeBackendIdentity_Build(global::Taldenix.Inference.Tensor.Common.TensorRuntimeBackendIdentity obj, global::Taldenix.Inference.Tensor.Common.TensorSharpBuildIdentity value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_TargetRid")]
        extern static void __set_TensorRuntimeBackendIdentity_TargetRid(global::Taldenix.Inference.Tensor.Common.TensorRuntimeBackendIdentity obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Variant")]
        extern static void __set_TensorRuntimeBackendIdentity_Variant(global::Taldenix.Inference.Tensor.Common.TensorRuntimeBackendIdentity obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_CandidateId")]
        extern static void __set_TensorRuntimeBackendIdentity_CandidateId(global::Taldenix.Inference.Tensor.Common.TensorRuntimeBackendIdentity obj, string value);

        // TensorRuntimeCandidate wraps a whole TensorNativeCandidate as Identity, so its metadata
        // depends on that type and, through it, on TensorSharpBuildIdentity.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Identity")]
        extern static void __set_TensorRuntimeCandidate_Identity(global::Taldenix.Inference.Tensor.Common.TensorRuntimeCandidate obj, global::Taldenix.Inference.Tensor.Common.TensorNativeCandidate value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Backend")]
        extern static void __set_TensorRuntimeCandidate_Backend(global::Taldenix.Inference.Tensor.Common.TensorRuntimeCandidate obj, global::Taldenix.Inference.Tensor.Common.TensorBackendKind value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Files")]
        extern static void __set_TensorRuntimeCandidate_Files(global::Taldenix.Inference.Tensor.Common.TensorRuntimeCandidate obj, IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorRuntimeNativeFile> value);

        // Preload is a list of strings, which System.Text.Json fills in the order the JSON array
        // lists them.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Preload")]
        extern static void __set_TensorRuntimeCandidate_Preload(global::Taldenix.Inference.Tensor.Common.TensorRuntimeCandidate obj, IReadOnlyList<string> value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_RelativePath")]
        extern static void __set_TensorRuntimeNativeFile_RelativePath(global::Taldenix.Inference.Tensor.Common.TensorRuntimeNativeFile obj, string value);

        // TensorRuntimeNativeFile names its long property Size rather than Length, as the three
        // artifact types do. Without a naming policy or attribute, the JSON property names differ
        // the same way.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Size")]
        extern static void __set_TensorRuntimeNativeFile_Size(global::Taldenix.Inference.Tensor.Common.TensorRuntimeNativeFile obj, long value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Sha256")]
        extern static void __set_TensorRuntimeNativeFile_Sha256(global::Taldenix.Inference.Tensor.Common.TensorRuntimeNativeFile obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Build")]
        extern static void __set_TensorRuntimePlan_Build(global::Taldenix.Inference.Tensor.Common.TensorRuntimePlan obj, global::Taldenix.Inference.Tensor.Common.TensorSharpBuildIdentity value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_TargetRid")]
        extern static void __set_TensorRuntimePlan_TargetRid(global::Taldenix.Inference.Tensor.Common.TensorRuntimePlan obj, string value);

        // TensorSetupChanges nests several other types. Identity brings in
        // SetupConfigurationIdentity and its SetupChangeIntent. Configuration brings
        // TensorSetupConfiguration and its TensorModelKey. Definition brings
        // TensorModelPackDefinition with its artifacts and provenance. Reading one instance
        // therefore needs metadata for all of them.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Identity")]
        extern static void __set_TensorSetupChanges_Identity(global::Taldenix.Inference.Tensor.Common.TensorSetupChanges obj, global::Taldenix.Inference.Common.Setup.SetupConfigurationIdentity value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Configuration")]
        extern static void __set_TensorSetupChanges_Configuration(global::Taldenix.Inference.Tensor.Common.TensorSetupChanges obj, global::Taldenix.Inference.Tensor.Common.TensorSetupConfiguration value);

        // RequiresUnload is a plain bool. When the JSON omits it, this setter is not called and
        // the property keeps whatever value the object had after construction.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_RequiresUnload")]
        extern static void __set_TensorSetupChanges_RequiresUnload(global::Taldenix.Inference.Tensor.Common.TensorSetupChanges obj, bool value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Definition")]
        extern static void __set_TensorSetupChanges_Definition(global::Taldenix.Inference.Tensor.Common.TensorSetupChanges obj, global::Taldenix.Inference.Tensor.Common.TensorModelPackDefinition value);

        // TensorSetupConfiguration identifies the implementation by string, the model by
        // TensorModelKey and the backend by the non-nullable enum.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ImplementationId")]
        extern static void __set_TensorSetupConfiguration_ImplementationId(global::Taldenix.Inference.Tensor.Common.TensorSetupConfiguration obj, string value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Model")]
        extern static void __set_TensorSetupConfiguration_Model(global::Taldenix.Inference.Tensor.Common.TensorSetupConfiguration obj, global::Taldenix.Inference.Tensor.Common.TensorModelKey value);

        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Backend")]
        extern static void __set_TensorSetupConfiguration_Backend(global::Taldenix.Inference.Tensor.Common.TensorSetupConfiguration obj, global::Taldenix.Inference.Tensor.Common.TensorBackendKind value);

        // TensorSharpBuildIdentity has its Version string set here. It is the Build type shared by
        // TensorNativeCandidate, TensorRuntimeBackendIdentity and TensorRuntimePlan, so changing
        // its setter's type affects all three paths.
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Version")]
        extern static void __set_TensorSharpBuildIdentity_Version(global::Taldenix.Inference.Tensor.Common.TensorSharpBuildIdentity obj, string value);
    }
}
#pragma warning restore
