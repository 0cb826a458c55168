/*
 * Defines the setup factory contract and the source-generated JSON context. Configure produces a
 * configuration, PlanChanges turns a configuration into a change summary, and
 * ApplyAcceleratorSelectionAsync returns an updated configuration built from optional selection
 * strings. The context serializes only the types listed in its JsonSerializable attributes.
 * Because GenerationMode is Metadata, it generates type metadata rather than fast-path
 * serialization code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Taldenix.Inference.Tensor.Common;

public interface ITensorSetupFactory
{
    TensorSetupConfiguration Configure();
    TensorSetupChanges PlanChanges(TensorSetupConfiguration configuration);
    /// <summary>
    /// Returns a configuration rather than changing the one passed in, since
    /// TensorSetupConfiguration's positional properties are init-only. Every selection argument may
    /// be null.
    /// </summary>
    ValueTask<TensorSetupConfiguration> ApplyAcceleratorSelectionAsync(
        TensorSetupConfiguration configuration,
        string? backend,
        string? implementation,
        string? modelDirectory,
        string? modelPack,
        string? rid,
        CancellationToken cancellationToken);
}
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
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
