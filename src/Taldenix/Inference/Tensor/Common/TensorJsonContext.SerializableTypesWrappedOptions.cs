using Taldenix.Inference.Common.Setup;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.Common;

[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(TensorSetupConfiguration))]
[JsonSerializable(typeof(TensorSetupChanges))]
[JsonSerializable(typeof(TensorModelPackDefinition))]
[JsonSerializable(typeof(TensorModelPackStatus))]
[JsonSerializable(typeof(TensorModelObservation))]
[JsonSerializable(typeof(TensorBackendProbeRequest))]
[JsonSerializable(typeof(TensorBackendAvailability))]
[JsonSerializable(typeof(TensorRuntimeNativeFile))]
[JsonSerializable(typeof(TensorRuntimeCandidate))]
[JsonSerializable(typeof(TensorRuntimePlan))]
[JsonSerializable(typeof(TensorRuntimeBackendIdentity))]
[JsonSerializable(typeof(TensorRuntimeState))]
[JsonSerializable(typeof(PersistedModelManifest))]
[JsonSerializable(typeof(TensorManifestFingerprint))]
internal sealed partial class TensorJsonContext : JsonSerializerContext;
