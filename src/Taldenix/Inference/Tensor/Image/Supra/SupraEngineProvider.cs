using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Image.Supra;

/// <summary>Publishes Supra2-IMG's setup, its built-in pack and its pack adapters; Tensor owns orchestration.</summary>
public sealed class SupraEngineProvider : ITensorEngineProvider
{
    public TensorEngineDefinition Definition { get; } = new(SupraSetup.Definition, "Supra");

    public IReadOnlyList<TensorModelPackDefinition> BuiltInModels { get; } = [TensorImageModels.Supra2Image];

    public Task<TensorInstalledReport> GetInstalledModelsAsync(TensorModelPackManager packs, CancellationToken cancellationToken = default) =>
        TensorInstalledPacks.ReportAsync(packs, BuiltInModels, Accepts, new SupraModelResolver(), cancellationToken);

    /// <summary>An image pack of another architecture is skipped; a Supra pack that breaks the contract throws.</summary>
    private static bool Accepts(TensorModelPackDefinition model)
    {
        if (model.Capability != TensorCapability.Image || model.RuntimeArchitecture != TensorImageModels.SupraRuntimeArchitecture)
            return false;
        SupraModelCompatibility.Validate(model);
        return true;
    }

    public ITensorModelInstance CreateInstance(ITensorModelPackManager packs, TensorBackendKind backend, string scratchDirectory) =>
        new SupraImageInference(packs, backend);

    public TensorSettingsManager CreateSettingsManager(ISetupCommitTarget<TensorSetupChanges> target, ITensorModelPackManager packs,
        ITensorModelList models, ITensorModelInstance? instance = null, ITensorModelSource? source = null,
        ITensorArtifactReader? reader = null, ITensorBackendProbe? backendProbe = null) =>
        SupraSetup.CreateSettingsManager(target, packs, models, instance is null ? null :
            instance is Image.ITensorImageInference candidate && candidate.Descriptor.Id == Definition.Setup.Implementation.Id ? candidate :
            throw new ArgumentException("The instance does not belong to the Supra implementation.", nameof(instance)),
            source, reader, backendProbe);
}
