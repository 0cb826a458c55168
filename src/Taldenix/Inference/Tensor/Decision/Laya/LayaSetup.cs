/*
 * Registers the Laya tensor implementation for the decision task and builds its settings manager.
 * Definition is one shared descriptor. CreateSettingsManager hands it to TensorSettingsManager
 * together with the given target, model list, pack manager and optional instance. When no probe is
 * passed it supplies a new LayaBackendProbe, and it always adds a LayaModelResolver built from the
 * optional source and reader.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Decision;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Decision.Laya;

public static class LayaSetup
{
	public static InferenceSetupDefinition Definition { get; } = new(
		new InferenceImplementationDescriptor(
			"taldenix.tensor.laya",
			"Taldenix Tensor Laya",
			InferenceImplementationKind.Tensor,
			[InferenceTask.Decision]),
		"In-process typed decisions using a host-selected, compatible Laya checkpoint.",
		0,
		true,
		InferenceSupport.Supported,
		InferenceSupport.Supported);

	public static TensorSettingsManager CreateSettingsManager(
		ISetupCommitTarget<TensorSetupChanges> target,
		ITensorModelPackManager packs,
		ITensorModelList models,
		ITensorDecisionInference? instance = null,
		ITensorModelSource? source = null,
		ITensorArtifactReader? reader = null,
		ITensorBackendProbe? backendProbe = null)
	{
		ArgumentNullException.ThrowIfNull(packs);
		ArgumentNullException.ThrowIfNull(models);
		return new TensorSettingsManager(Definition, target, models, packs, instance,
			backendProbe ?? new LayaBackendProbe(),
			new LayaModelResolver(source, reader));
	}
}
