/*
 * Connects the Qwen implementation to the tensor engine layer. One runtime owner is fixed at
 * construction and handed to every resolver, inference instance and settings manager created here,
 * so they share a single ggml runtime. There are no built-in models. Installed models come from
 * packs, filtered to LLM packs with the qwen3-gguf architecture that pass compatibility
 * validation.
 */
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Ggml;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

/// <summary>
/// Engine provider for the Qwen implementation: installed-pack validation,
/// instance creation and the tensor settings manager.
/// </summary>
public sealed class QwenEngineProvider : ITensorEngineProvider
{
    private readonly GgmlRuntimeOwner _runtimeOwner;

    public QwenEngineProvider(GgmlRuntimeOwner? runtimeOwner = null)
    {
        // Without an injected owner, the shared instance from GetOrCreate is used.
        _runtimeOwner = runtimeOwner ?? GgmlRuntimeOwner.GetOrCreate();
        Definition = new TensorEngineDefinition(QwenSetup.Definition, "Qwen");
        BuiltInModels = [];
    }

    public TensorEngineDefinition Definition { get; }
    public IReadOnlyList<TensorModelPackDefinition> BuiltInModels { get; }

    public Task<TensorInstalledReport> GetInstalledModelsAsync(TensorModelPackManager packs,
        CancellationToken cancellationToken = default) =>
        TensorInstalledPacks.ReportAsync(packs, BuiltInModels,
            model => model.Capability == TensorCapability.Llm &&
                     model.RuntimeArchitecture == "qwen3-gguf" &&
                     ValidateModel(model), new QwenModelResolver(runtimeOwner: _runtimeOwner),
            cancellationToken);

    /// <summary>
    /// This method never returns false. A pack passes the filter whenever Validate completes
    /// without throwing.
    /// </summary>
    private static bool ValidateModel(TensorModelPackDefinition model) {
        QwenModelCompatibility.Validate(model);
        return true;
    }
    public ITensorModelInstance CreateInstance(ITensorModelPackManager packs,
        TensorBackendKind backend, string scratchDirectory) =>
        new QwenLlmInference(packs, backend, scratchDirectory, runtimeOwner: _runtimeOwner);

    public TensorSettingsManager CreateSettingsManager(ISetupCommitTarget<TensorSetupChanges> target,
        ITensorModelPackManager packs, ITensorModelList models,
        ITensorModelInstance? instance = null, ITensorModelSource? source = null,
        ITensorArtifactReader? reader = null,
        ITensorBackendProbe? backendProbe = null)
    {
        ArgumentNullException.ThrowIfNull(models);
        // The instance is accepted when it is null, or when it is an ITensorLlmInference whose
        // descriptor id matches Qwen's implementation id. Anything else is rejected.
        if (instance is not null and not ITensorLlmInference
            || instance is ITensorLlmInference qwen &&
               ((ILlmInference)qwen).Descriptor.Id != Definition.Setup.Implementation.Id)
            throw new ArgumentException("The instance does not belong to the Qwen implementation.", nameof(instance));
        // The `as` cast passes null through unchanged when no instance was supplied.
        return QwenSetup.CreateSettingsManager(target, packs, models,
            instance as ITensorLlmInference, source, reader, backendProbe, _runtimeOwner);
    }
}
