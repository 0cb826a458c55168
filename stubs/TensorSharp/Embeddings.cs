// Stand-in for TensorSharp's GGUF embedding encoders (TensorSharp is outside code that no registry
// serves, a whole engine). The encoder itself is not rebuilt: Load checks the file is a GGUF
// checkpoint and then reports that this build cannot run it, which the callers map to a model
// they cannot load.
namespace TensorSharp.Models.Embeddings;

public sealed class EmbeddingModelOptions
{
    public string Backend { get; set; } = "CPU";
    public int MaxTokens { get; set; }
    public string? ModelName { get; set; }
}

public sealed class EmbeddingBatchResult
{
    public float[][] Embeddings { get; init; } = [];
    public int PromptTokens { get; init; }
}

public interface IEmbeddingModel : IDisposable
{
    string Architecture { get; }
    int Dimensions { get; }
    int MaxTokens { get; }
    int[] Tokenize(string text, bool truncate = false);
    Task<EmbeddingBatchResult> EmbedTokensAsync(int[][] tokens, CancellationToken cancellationToken = default);
}

public static class EmbeddingModel
{
    public static IEmbeddingModel Load(string path, EmbeddingModelOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        using (var file = File.OpenRead(path))
        {
            Span<byte> magic = stackalloc byte[4];
            if (file.Read(magic) != 4 || !magic.SequenceEqual("GGUF"u8))
                throw new InvalidDataException("Not a GGUF embedding checkpoint.");
        }
        throw new NotSupportedException($"This TensorSharp build cannot run embedding encoders on {options.Backend}.");
    }
}
