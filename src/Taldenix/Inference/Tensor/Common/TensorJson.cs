using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Options and typed metadata derived from the one source-generation context for this library.</summary>
public static class TensorJson
{
    /// <summary>Setup choices, in the old shared shape.</summary>
    public static JsonTypeInfo<TensorSetupConfiguration> SetupConfiguration { get => Metadata<TensorSetupConfiguration>(); }
    /// <summary>Setup changes, in the old shared shape.</summary>
    public static JsonTypeInfo<TensorSetupChanges> SetupChanges { get => Metadata<TensorSetupChanges>(); }
    /// <summary>A pack's stored manifest.</summary>
    public static JsonTypeInfo<TensorModelPackDefinition> ModelPack { get => Metadata<TensorModelPackDefinition>(); }
    /// <summary>A pack's stored install record.</summary>
    public static JsonTypeInfo<TensorModelPackStatus> PackStatus { get => Metadata<TensorModelPackStatus>(); }
    /// <summary>An observation of a model.</summary>
    public static JsonTypeInfo<TensorModelObservation> ModelObservation { get => Metadata<TensorModelObservation>(); }
    /// <summary>A request to probe a backend.</summary>
    public static JsonTypeInfo<TensorBackendProbeRequest> BackendProbeRequest { get => Metadata<TensorBackendProbeRequest>(); }
    /// <summary>A backend's availability.</summary>
    public static JsonTypeInfo<TensorBackendAvailability> BackendAvailability { get => Metadata<TensorBackendAvailability>(); }
    /// <summary>A native runtime file.</summary>
    public static JsonTypeInfo<TensorRuntimeNativeFile> TensorRuntimeNativeFile { get => Metadata<TensorRuntimeNativeFile>(); }
    /// <summary>A runtime candidate.</summary>
    public static JsonTypeInfo<TensorRuntimeCandidate> TensorRuntimeCandidate { get => Metadata<TensorRuntimeCandidate>(); }
    /// <summary>A runtime plan.</summary>
    public static JsonTypeInfo<TensorRuntimePlan> TensorRuntimePlan { get => Metadata<TensorRuntimePlan>(); }
    /// <summary>A runtime backend's identity.</summary>
    public static JsonTypeInfo<TensorRuntimeBackendIdentity> TensorRuntimeBackendIdentity { get => Metadata<TensorRuntimeBackendIdentity>(); }
    /// <summary>A runtime state.</summary>
    public static JsonTypeInfo<TensorRuntimeState> TensorRuntimeState { get => Metadata<TensorRuntimeState>(); }

    /// <summary>The generated metadata for a root type.</summary>
    /// <typeparam name="T">The serialized shape.</typeparam>
    private static JsonTypeInfo<T> Metadata<T>() => (JsonTypeInfo<T>)CreateOptions().GetTypeInfo(typeof(T));
    /// <summary>
    /// Each property call builds a new options instance, so its metadata is never shared or cached
    /// between calls.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
    {
        // Copying the generated context's options keeps its resolver and adds the runtime-state
        // converter on top, so any type that contains a TensorRuntimeState serializes through that
        // converter.
        var options = new JsonSerializerOptions(TensorJsonContext.Default.Options) { Converters = { new TensorRuntimeStateJsonConverter() } };
        // GetTypeInfo on options that are not yet read-only would lock them implicitly; making
        // them read-only first keeps that step explicit.
        options.MakeReadOnly();
        return options;
    }
}
