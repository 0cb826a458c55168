/*
 * Declares what an engine supplies once its executable process is running: its definition, its
 * built-in model packs, a report of installed models, and factories for a model instance and a
 * settings manager. The installed-model report takes the concrete TensorModelPackManager, while
 * both factories take the ITensorModelPackManager interface.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Engine-owned extension point used after the engine executable process starts.</summary>
public interface ITensorEngineProvider
{
    TensorEngineDefinition Definition { get; }
    IReadOnlyList<TensorModelPackDefinition> BuiltInModels { get; }

    Task<TensorInstalledReport> GetInstalledModelsAsync(
        TensorModelPackManager packs, CancellationToken cancellationToken = default);

    ITensorModelInstance CreateInstance(
        ITensorModelPackManager packs, TensorBackendKind backend, string scratchDirectory);

    /// <summary>
    /// The instance, source, reader and backend probe are optional and default to null.
    /// </summary>
    TensorSettingsManager CreateSettingsManager(
        ISetupCommitTarget<TensorSetupChanges> target, ITensorModelPackManager packs,
        ITensorModelList models, ITensorModelInstance? instance = null, ITensorModelSource? source = null,
        ITensorArtifactReader? reader = null, ITensorBackendProbe? backendProbe = null);
}
