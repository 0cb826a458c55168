using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.Tokenizers;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Decision.Laya;

/// <summary>Groups the exact tokenizer and one backend model from a validated local pack lease.</summary>
internal sealed class LayaModelResources : IDisposable {
	public LayaModelResources(ILayaTokenizer tokenizer, ILayaDecisionModel model) {
		Tokenizer = tokenizer;
		Model = model;
	}
	public ILayaTokenizer Tokenizer { get; }
	public ILayaDecisionModel Model { get; }
	/// <summary>
	/// Only the model holds native resources that need disposing; the tokenizer is not disposed
	/// here.
	/// </summary>
	public void Dispose() => Model.Dispose();
}

/// <summary>
/// Creates Laya's tokenizer and backend model. CUDA remains unavailable until ONNX gains a
/// real dynamic execution provider; selection never falls back to another execution unit.
/// </summary>
internal sealed class LayaModelLoader : ILayaModelLoader {
	public async Task<LayaModelResources> LoadAsync(TensorModelPackLease lease, TensorBackendKind backend, LayaAgentConfiguration configuration, CancellationToken cancellationToken) {
		var tokenizer = await LayaTokenizer.CreateAsync(lease.GetRequiredArtifact("tokenizer"), cancellationToken).ConfigureAwait(false);
		var modelPath = lease.GetRequiredArtifact("model");
		// The ONNX session is built on a pool thread because it is synchronous and can be slow.
		// The cancellation token only stops the task from starting, not a build already in
		// progress.
		var model = await Task.Run(() => {
			// The options are disposed once Create returns, so Create must not keep them after
			// that.
			using var options = CreateOptions(backend);
			// The maximum length is passed to the model because the Core ML options below require
			// static input shapes.
			return LayaOnnxModel.Create(modelPath, options, configuration.MaximumLength);
		}, cancellationToken).ConfigureAwait(false);
		return new(tokenizer, model);
	}
	internal static SessionOptions CreateOptions(TensorBackendKind backend) {
		var options = new SessionOptions();
		// If appending the provider throws, the half-built options are disposed before the
		// exception is rethrown.
		try {
			switch(backend) {
			case TensorBackendKind.Cpu:
				break;
			case TensorBackendKind.CoreMl:
				options.AppendExecutionProvider("CoreML", new Dictionary<string, string> {
					["ModelFormat"] = "MLProgram", ["MLComputeUnits"] = "CPUAndGPU", ["RequireStaticInputShapes"] = "1",
				});
				break;
			default:
				// Unsupported backends throw instead of falling back to CPU, so the caller always
				// gets the unit it asked for.
				throw new ArgumentOutOfRangeException(nameof(backend), backend, "Laya runs only on the Core ML and CPU backends.");
			}
			return options;
		} catch {
			options.Dispose();
			throw;
		}
	}
}
