/*
 * Connects the Laya decision engine to the tensor host by publishing its engine definition, an
 * empty built-in model list, and factories for inference instances and settings managers.
 * Installed-pack reports go through the shared TensorInstalledPacks helper, which filters packs
 * with Accepts and uses a default LayaModelResolver.
 */
using System.Text.Json;
using Taldenix.Inference.Common.Decision;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Decision.Laya;

/// <summary>Publishes Laya's product metadata and pack adapters; Tensor owns orchestration.</summary>
public sealed class LayaEngineProvider : ITensorEngineProvider {
	public TensorEngineDefinition Definition { get; } = new(LayaSetup.Definition, "Laya");
	/// <summary>
	/// Nothing ships built in, so every reported Laya model comes from an installed pack.
	/// </summary>
	public IReadOnlyList<TensorModelPackDefinition> BuiltInModels { get; } = Array.Empty<TensorModelPackDefinition>();

	public Task<TensorInstalledReport> GetInstalledModelsAsync(TensorModelPackManager packs, CancellationToken cancellationToken = default) =>
		TensorInstalledPacks.ReportAsync(packs, BuiltInModels, Accepts, new LayaModelResolver(), cancellationToken);
	private static bool Accepts(TensorModelPackDefinition model) {
		// The cheap capability and architecture test runs first, so packs meant for other engines
		// are skipped quietly, while a pack that claims laya-modernbert but breaks the Laya rules
		// throws from Validate.
		if (model.Capability != TensorCapability.Decision || model.RuntimeArchitecture != "laya-modernbert")
			return false;
		LayaModelCompatibility.Validate(model);
		return true;
	}
	public ITensorModelInstance CreateInstance(ITensorModelPackManager packs, TensorBackendKind backend, string scratchDirectory) => new LayaDecisionInference(packs, backend);
	/// <summary>
	/// The instance argument must be null or a decision inference whose descriptor Id equals this
	/// engine's implementation Id; any other instance throws ArgumentException instead of reaching
	/// Laya setup.
	/// </summary>
	public TensorSettingsManager CreateSettingsManager(ISetupCommitTarget<TensorSetupChanges> target, ITensorModelPackManager packs,
			ITensorModelList models, ITensorModelInstance? instance = null, ITensorModelSource? source = null,
			ITensorArtifactReader? reader = null, ITensorBackendProbe? backendProbe = null) =>
		LayaSetup.CreateSettingsManager(target, packs, models, instance is null ? null :
			instance is ITensorDecisionInference candidate && candidate.Descriptor.Id == Definition.Setup.Implementation.Id ? candidate :
			throw new ArgumentException("The instance does not belong to the Laya implementation.", nameof(instance)),
			source, reader, backendProbe);
}
