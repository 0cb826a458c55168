/*
 * Loads an installed embedding model for a lease. It first checks that the leased "model" artifact
 * exists and still has the length that the pack definition records for its first artifact. It then
 * loads the model on a thread-pool thread, using the backend name, token limit and model id taken
 * from the arguments.
 */
namespace Taldenix.Inference.Tensor.Embedding;
using TensorSharp.Models.Embeddings;
using Taldenix.Inference.Tensor.Common;
internal sealed class EmbeddingModelLoader : IEmbeddingModelLoader
{
public async Task<IEmbeddingModel> LoadAsync(TensorModelPackDefinition definition,
TensorEmbeddingArchitecture architecture, TensorModelPackLease lease,
TensorBackendKind backend, CancellationToken token)
{
token.ThrowIfCancellationRequested();

string path = lease.GetRequiredArtifact("model");
// A length mismatch is handled the same way as a missing file.
if (!File.Exists(path) || new FileInfo(path).Length != definition.Artifacts[0].Length)
{
throw new InvalidDataException("The installed embedding artifact is missing or changed.");
}

return await Task.Run(() => EmbeddingModel.Load(path, new EmbeddingModelOptions
{
Backend = BackendName(backend),
MaxTokens = architecture.MaximumInputTokens,
ModelName = definition.Key.ModelId
})).ConfigureAwait(false);
}

/// <summary>
/// Backends not listed here throw rather than fall back to a CPU name.
/// </summary>
private static string BackendName(TensorBackendKind backend) => backend switch
{
TensorBackendKind.CpuManaged => "CPU",
TensorBackendKind.CpuNative => "GGML_CPU",
TensorBackendKind.Metal => "GGML_METAL",
_ => throw new ArgumentOutOfRangeException(nameof(backend), "TensorSharp's embedding encoders do not run on this backend.")
};
}
