/*
 * Plugs Whisper into the tensor engine framework. It supplies the built-in packs, filters
 * installed packs down to valid Whisper ones, creates speech-to-text instances, and passes the
 * settings manager to WhisperSetup after making sure any given instance belongs to this
 * implementation.
 */
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.STT.Whisper;

public sealed class WhisperEngineProvider : ITensorEngineProvider
{
    public TensorEngineDefinition Definition { get; } = new(WhisperSetup.Definition, "Whisper");

    public IReadOnlyList<TensorModelPackDefinition> BuiltInModels { get; } = TensorSpeechModels.Whisper;

    public Task<TensorInstalledReport> GetInstalledModelsAsync(TensorModelPackManager packs, CancellationToken cancellationToken = default)
    => TensorInstalledPacks.ReportAsync(packs, BuiltInModels, Accepts, new WhisperModelResolver(null, null), cancellationToken);

    /// <summary>
    /// Packs for another capability or runtime are quietly skipped. A pack that claims Whisper but
    /// breaks the Whisper rules makes Validate throw instead of returning false.
    /// </summary>
    private static bool Accepts(TensorModelPackDefinition model)
    {
        if (model.Capability != TensorCapability.SpeechToText || model.RuntimeArchitecture != TensorSpeechModels.WhisperRuntimeArchitecture)
            return false;
        WhisperCompatibility.Validate(model);
        return true;
    }

    /// <summary>
    /// The scratch directory is not used by Whisper instances.
    /// </summary>
    public ITensorModelInstance CreateInstance(ITensorModelPackManager packs, TensorBackendKind backend, string scratchDirectory)
    => new WhisperSpeechToTextInference(packs, backend, 0);

    public TensorSettingsManager CreateSettingsManager(
        ISetupCommitTarget<TensorSetupChanges> target,
        ITensorModelPackManager packs,
        ITensorModelList models,
        ITensorModelInstance? instance = null,
        ITensorModelSource? source = null,
        ITensorArtifactReader? reader = null,
        ITensorBackendProbe? backendProbe = null)
    {
        ArgumentNullException.ThrowIfNull(models);
        // A null instance is passed on as null. Any other instance must be a speech-to-text
        // inference whose descriptor id equals this implementation's id, or the call throws.
        return WhisperSetup.CreateSettingsManager(
            target,
            packs,
            models,
            instance is null
                ? null
                : instance is ITensorSpeechToTextInference { Descriptor.Id: var implementation } typed && implementation == Definition.Setup.Implementation.Id
                    ? typed
                    : throw new ArgumentException("The instance does not belong to the Whisper implementation.", nameof(instance)),
            source,
            reader,
            backendProbe);
    }
}
