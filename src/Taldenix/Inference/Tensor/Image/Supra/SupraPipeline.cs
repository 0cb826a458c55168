using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Image.Supra.Direct;
using TensorSharp.Runtime;

namespace Taldenix.Inference.Tensor.Image.Supra
{
    internal interface ISupraModelLoader
    {
        Task<ISupraImageModel> LoadAsync(TensorModelPackLease lease, TensorBackendKind backend, CancellationToken cancellationToken);
    }

    /// <summary>A loaded text-to-image pipeline: returns the generated image's encoded bytes.</summary>
    internal interface ISupraImageModel : IDisposable
    {
        byte[] Generate(string prompt, long seed, int steps, float guidanceScale, Action<int, int>? stepCompleted,
            Action? decodingStarted, CancellationToken cancellationToken);
    }

    /// <summary>An encoded prompt: the text features, their attention mask and how many positions the prompt fills.</summary>
    internal sealed record SupraTextCondition(float[] Features, float[] Mask, int PromptLength);

    /// <summary>
    /// Stand-in for a PyTorch state-dictionary checkpoint. Its index is a pickled object graph that
    /// only the tensor runtime reads, so this build refuses the file on open and on inspection.
    /// </summary>
    internal sealed class TorchStateDictionaryFile : IFloatTensorStore
    {
        public TorchStateDictionaryFile(string path) =>
            throw new NotSupportedException($"PyTorch checkpoint '{Path.GetFileName(path)}' needs the TensorSharp runtime, which this build lacks.");

        public IReadOnlyDictionary<string, TorchTensorInfo> Tensors => throw new NotSupportedException();
        public IReadOnlyDictionary<string, long> IntegerMetadata => throw new NotSupportedException();
        public bool HasTensor(string name) => throw new NotSupportedException();
        public long[] TensorShape(string name) => throw new NotSupportedException();
        public float[] ReadFloat32(string name) => throw new NotSupportedException();
        public void Dispose() { }

        public static TorchStateDictionaryMetadata InspectMetadata(Stream stream, int maximumBytes) =>
            throw new NotSupportedException("PyTorch checkpoint metadata needs the TensorSharp runtime, which this build lacks.");
    }

    /// <summary>The tensors each pipeline part must carry before it is built.</summary>
    internal static class SupraCheckpointSchema
    {
        /// <summary>The DiT checkpoint carries the unconditional prompt the pipeline guides against.</summary>
        public static void ValidateDit(IReadOnlyDictionary<string, TorchTensorInfo> tensors, IReadOnlyDictionary<string, long> integers)
        {
            foreach (var name in new[] { "config.uncond_text", "config.uncond_mask" })
                if (!tensors.ContainsKey(name))
                    throw new InvalidDataException($"The Supra checkpoint has no '{name}' tensor.");
        }

        public static void ValidateText(IReadOnlyDictionary<string, SafetensorTensorInfo> tensors) => RequireTensors(tensors, "text encoder");

        public static void ValidateVae(IReadOnlyDictionary<string, SafetensorTensorInfo> tensors) => RequireTensors(tensors, "VAE decoder");

        private static void RequireTensors(IReadOnlyDictionary<string, SafetensorTensorInfo> tensors, string part)
        {
            if (tensors.Count == 0) throw new InvalidDataException($"The {part} weights hold no tensors.");
        }
    }
}

namespace Taldenix.Inference.Tensor.Image.Supra.Direct
{
    // The three networks of the Supra pipeline (the Flan-T5 text encoder, the DiT and the Stable
    // Diffusion VAE decoder) are stand-ins: a whole renderer is not rebuilt here, so building one
    // reports that this build cannot run it, and the load fails the way the callers expect.

    internal sealed class FlanT5Encoder : IDisposable
    {
        public void Dispose() { }

        public FlanT5Encoder(DirectContext context, IFloatTensorStore weights) =>
            throw new NotSupportedException("This build has no Flan-T5 text encoder.");

        public SupraTextCondition Encode(SupraTextTokenizer tokenizer, string prompt) => throw new NotSupportedException();
    }

    internal sealed class SupraDiT : IDisposable
    {
        public void Dispose() { }

        public SupraDiT(DirectContext context, TorchStateDictionaryFile weights) =>
            throw new NotSupportedException("This build has no Supra DiT.");

        public float[] Predict(float[] latent, float time, SupraTextCondition condition) => throw new NotSupportedException();
    }

    internal sealed class StableDiffusionVaeDecoder : IDisposable
    {
        public void Dispose() { }

        public StableDiffusionVaeDecoder(DirectContext context, IFloatTensorStore weights) =>
            throw new NotSupportedException("This build has no Stable Diffusion VAE decoder.");

        public byte[] Decode(float[] latent) => throw new NotSupportedException();
    }

    /// <summary>The CPU matrix operations the direct layers use.</summary>
    internal static class DirectOps
    {
        /// <summary>result = alpha · a · bᵀ + beta · result, for a [m,k], b [n,k] and result [m,n].</summary>
        public static void CpuGemmABt(TensorSharp.Tensor a, TensorSharp.Tensor b, TensorSharp.Tensor result, float alpha, float beta)
        {
            long m = a.Sizes[0], k = a.Sizes[1], n = b.Sizes[0];
            if (b.Sizes[1] != k || result.Sizes[0] != m || result.Sizes[1] != n)
                throw new ArgumentException("The matrix shapes do not agree.");
            var x = a.Span;
            var y = b.Span;
            var r = result.Span;
            for (long i = 0; i < m; i++)
                for (long j = 0; j < n; j++)
                {
                    float sum = 0;
                    for (long t = 0; t < k; t++) sum += x[(int)(i * k + t)] * y[(int)(j * k + t)];
                    r[(int)(i * n + j)] = alpha * sum + beta * r[(int)(i * n + j)];
                }
        }

        /// <summary>Adds the bias [n] to every row of result [m,n].</summary>
        public static void AddBiasRows(DirectContext context, TensorSharp.Tensor result, TensorSharp.Tensor bias)
        {
            long n = result.Sizes[1];
            var r = result.Span;
            var b = bias.Span;
            for (int i = 0; i < r.Length; i++) r[i] += b[(int)(i % n)];
        }
    }
}
