/*
 * Registers a fixed set of setup, hardware-probe, runtime and manifest types with the
 * System.Text.Json source generator. The generator then produces their serialization metadata at
 * compile time, so no runtime reflection is needed. Callers read and write these types through
 * this context, either by passing the context itself or the per-type metadata the generator
 * exposes on it. The generator also covers types reachable through the listed types' properties,
 * so nested types need no entry of their own.
 */
namespace Taldenix.Inference.Tensor.Common
{
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Taldenix.Inference.Common.Setup;

    // Metadata mode emits only contract metadata and no fast-path serialize methods, so reading
    // and writing both go through the metadata-driven serializer. No other generation option is
    // set, so property naming and formatting stay at serializer defaults. A root type missing from
    // this list has no metadata here, and using it with this context fails.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.TensorSetupConfiguration))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.Setup.TensorSetupChanges))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.Setup.TensorModelPackDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.Setup.TensorModelPackStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.Setup.TensorModelObservation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.Hardware.TensorBackendProbeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.Hardware.TensorBackendAvailability))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.Hardware.TensorRuntimeNativeFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.Hardware.TensorRuntimeCandidate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.Hardware.TensorRuntimePlan))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.Hardware.TensorRuntimeBackendIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.Hardware.TensorRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.PersistedModelManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Tensor.Common.TensorManifestFingerprint))]
    internal sealed partial class TensorJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
