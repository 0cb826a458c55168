/*
 * Wires embedding support into the tensor engine framework. The probe answers backend availability
 * requests, and the provider supplies the installed-model report, model instances and a settings
 * manager. The managed CPU path needs no native runtime. The other allowed backends go to a GGML
 * runtime owner, which the provider passes both to new inference instances and to its default
 * probe.
 */
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Ggml;
using TensorSharp;
using TensorSharp.Models;
using TensorSharp.Runtime;

namespace Taldenix.Inference.Tensor.Embedding;

internal sealed class EmbeddingBackendProbe(GgmlRuntimeOwner? runtimeOwner = null) : ITensorBackendProbe
{
    public Task<TensorBackendAvailability> CheckAsync(TensorBackendProbeRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A non-null failure from the shared local-request validation is returned as is, before
        // any backend logic runs.
        var failure = TensorBackendProbes.ValidateLocalRequest(request, EmbeddingSetup.Definition.Implementation.Id);
        if (failure is not null) { return Task.FromResult(failure); }
        // The CPU case is answered before the backend-set check, so it never touches the native
        // runtime.
        if (request.RequestedBackend == TensorBackendKind.Cpu) { return Task.FromResult(TensorBackendAvailability.Observe(request, TensorBackendAvailabilityState.Available, "The managed CPU embedding encoder needs no native library.")); }
        if (request.RequestedBackend != default && !TensorEmbeddingModels.Backends.Contains(request.RequestedBackend)) { return Task.FromResult(TensorBackendAvailability.Observe(request, TensorBackendAvailabilityState.Unsupported, "Embeddings run on managed CPU or a GGML backend.")); }
        // A default backend also reaches this point; without an injected owner, GetOrCreate
        // supplies one.
        return (runtimeOwner ?? GgmlRuntimeOwner.GetOrCreate()).CheckAsync(request, cancellationToken);
    }
}

public sealed class EmbeddingEngineProvider(GgmlRuntimeOwner runtimeOwner) : ITensorEngineProvider
{
    private readonly GgmlRuntimeOwner _runtimeOwner = runtimeOwner;
    public TensorEngineDefinition Definition { get; } = new(EmbeddingSetup.Definition, "Embedding");
    /// <summary>
    /// No packs are built in, so the installed report lists only managed packs that pass Accepts.
    /// </summary>
    public IReadOnlyList<TensorModelPackDefinition> BuiltInModels { get; } = [];
    public Task<TensorInstalledReport> GetInstalledModelsAsync(TensorModelPackManager packs, CancellationToken cancellationToken = default) => TensorInstalledPacks.ReportAsync(packs, BuiltInModels, Accepts, new EmbeddingModelResolver(), cancellationToken);
    /// <summary>
    /// A wrong capability or unknown architecture simply excludes the pack, but a pack that has a
    /// known architecture and fails validation throws instead of returning false.
    /// </summary>
    private static bool Accepts(TensorModelPackDefinition model)
    {
        if (model.Capability != TensorCapability.Embedding || TensorEmbeddingModels.ArchitectureOf(model) is null) { return false; }
        EmbeddingCompatibility.Validate(model);
        return true;
    }
    public ITensorModelInstance CreateInstance(ITensorModelPackManager packs, TensorBackendKind backend, string scratchDirectory) => new TensorEmbeddingInference(packs, backend, _runtimeOwner);
    public TensorSettingsManager CreateSettingsManager(Taldenix.Inference.Common.Setup.ISetupCommitTarget<TensorSetupChanges> target, ITensorModelPackManager packs, ITensorModelList models, ITensorModelInstance? instance = null, ITensorModelSource? source = null, ITensorArtifactReader? reader = null, ITensorBackendProbe? backendProbe = null)
    {
        ArgumentNullException.ThrowIfNull(models);
        // A null instance is allowed; a non-null one must be an embedding inference whose
        // descriptor id matches this implementation, otherwise ArgumentException.
        var ownedInstance = instance switch { null => null, ITensorEmbeddingInference owned when owned.Descriptor.Id == Definition.Setup.Implementation.Id => owned, _ => throw new ArgumentException("The instance does not belong to the embedding implementation.", nameof(instance)) };
        // Without an explicit probe, one is built on this provider's runtime owner.
        return EmbeddingSetup.CreateSettingsManager(target, packs, models, ownedInstance, source, reader, backendProbe ?? new EmbeddingBackendProbe(_runtimeOwner));
    }
}
