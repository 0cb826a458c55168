/*
 * Declares the seams of the Laya decision path: a text-to-token-id tokenizer, a loader turning a
 * leased model pack into resources for a backend, and a disposable model giving one output per
 * sequence.
 */
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Decision;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Decision.Laya;

internal interface ILayaDecisionModel : IDisposable
{
	int MaximumOptions { get; }

	LayaModelOutput Forward(LayaSequence sequence, CancellationToken cancellationToken);
}

internal interface ILayaModelLoader
{
	Task<LayaModelResources> LoadAsync(
		TensorModelPackLease lease,
		TensorBackendKind backend,
		LayaAgentConfiguration configuration,
		CancellationToken cancellationToken);
}

internal interface ILayaTokenizer
{
	IReadOnlyList<int> Encode(string text);
}
