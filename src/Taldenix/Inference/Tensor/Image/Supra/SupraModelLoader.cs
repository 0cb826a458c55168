/*
 * Loads a Supra image model on a thread-pool task. It builds the tokenizer, opens the DiT,
 * text-encoder and VAE weight files from the lease, checks for cancellation, validates all three
 * tensor schemas and then constructs the model. The weight files are disposed when the task body
 * returns, so the model has to take what it needs from them during construction.
 */
using Taldenix.Inference.Tensor.Common;
using TensorSharp.Runtime;

namespace Taldenix.Inference.Tensor.Image.Supra;
internal sealed class SupraModelLoader : ISupraModelLoader
{
    public Task<ISupraImageModel> LoadAsync(TensorModelPackLease lease, TensorBackendKind backend, CancellationToken cancellationToken)
        => Task.Run<ISupraImageModel>(() =>
        {
            var tokenizer = SupraTextTokenizer.Create(lease.GetRequiredArtifact("text-tokenizer"));
            using var textWeights = new SafetensorsFile(lease.GetRequiredArtifact("text-model"));
            using var ditWeights = new TorchStateDictionaryFile(lease.GetRequiredArtifact("supra-model"));
            using var vaeWeights = new SafetensorsFile(lease.GetRequiredArtifact("vae-model"));
            cancellationToken.ThrowIfCancellationRequested();
            SupraCheckpointSchema.ValidateDit(ditWeights.Tensors, ditWeights.IntegerMetadata);
            SupraCheckpointSchema.ValidateText(textWeights.Tensors);
            SupraCheckpointSchema.ValidateVae(vaeWeights.Tensors);
            return new SupraImageModel(tokenizer, textWeights, ditWeights, vaeWeights, backend == TensorBackendKind.Cuda);
        }, cancellationToken);
}
