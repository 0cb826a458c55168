/*
 * Exposes the static setup definition for the resident tensor embedding implementation and builds
 * its settings manager. The manager receives that definition together with a backend probe and a
 * model resolver over the optional source and reader. A probe passed in by the caller replaces the
 * default EmbeddingBackendProbe.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Embedding;

public static class EmbeddingSetup
{
	public static TensorSettingsManager CreateSettingsManager(ISetupCommitTarget<TensorSetupChanges> target, ITensorModelPackManager packs, ITensorModelList models, ITensorEmbeddingInference? instance = null, ITensorModelSource? source = null, ITensorArtifactReader? reader = null, ITensorBackendProbe? backendProbe = null)
		=> new(Definition, target, models, packs, instance, backendProbe ?? new EmbeddingBackendProbe(), new EmbeddingModelResolver(source, reader));

	public static InferenceSetupDefinition Definition { get; } = new(
		new InferenceImplementationDescriptor("taldenix.tensor.embedding",
			"Taldenix Tensor Embedding", InferenceImplementationKind.Tensor, [InferenceTask.Embedding]),
		"Resident text embeddings on this machine. Select and explicitly install a model; the host controls Load and Unload.",
		0, true);
}
