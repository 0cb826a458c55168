using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Tensor.Common;
using TensorSharp.Models.Embeddings;

namespace Taldenix.Inference.Tensor.Embedding;

/// <summary>One embedding architecture's vocabulary.</summary>
public sealed record TensorEmbeddingArchitecture(
    string Name,
    string GgufArchitecture,
    int NativeDimensions,
    IReadOnlyList<int> SupportedDimensions,
    int MaximumInputTokens,
    string QueryTemplate,
    string DefaultInstruction,
    IReadOnlySet<TensorBackendKind> Backends)
{
    /// <summary>Whether the prompt carries an instruction slot.</summary>
    public bool TakesInstruction => QueryTemplate.Contains("{instruction}", StringComparison.Ordinal);

    /// <summary>The prompt for one text, with an absent instruction replaced by the default.</summary>
    public string FormatQuery(string text, string? instruction)
    {
        // IndexOf returns -1 when the template lacks "{text}", and the slice then throws, so every
        // template must contain "{text}" exactly where the input goes.
        var at = QueryTemplate.IndexOf("{text}", StringComparison.Ordinal);
        // Only the part before "{text}" gets the instruction substituted, so instruction text
        // appearing inside the user's input is never rewritten.
        return QueryTemplate[..at].Replace("{instruction}", instruction ?? DefaultInstruction, StringComparison.Ordinal)
            + text + QueryTemplate[(at + "{text}".Length)..];
    }

    /// <summary>A digest over the inputs to the vectors produced: the architecture, the artifact checksums,
    /// the query template, the default instruction and the input limit.</summary>
    public string Fingerprint(TensorModelPackDefinition pack)
    {
        ArgumentNullException.ThrowIfNull(pack);
        // A newline joins the fields, so "a","bc" and "ab","c" hash differently unless a field
        // itself contains a newline.
        const char separator = (char)10;
        // The leading tag versions the digest layout; changing any field or its order changes
        // every fingerprint and invalidates all cached vectors.
        var fields = new[]
        {
            "taldenix-embedding-1", Name, GgufArchitecture,
            string.Join(',', pack.Artifacts.OrderBy(artifact => artifact.Role, StringComparer.Ordinal)
                .Select(artifact => artifact.Role + "=" + artifact.Sha256.ToLowerInvariant())),
            QueryTemplate, DefaultInstruction ?? string.Empty, MaximumInputTokens.ToString(CultureInfo.InvariantCulture),
        };
        // Example: one artifact with Role "model" contributes "model=<lowercase sha256>", so an
        // uppercase checksum yields the same fingerprint.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join(separator, fields))));
    }
}

/// <summary>The embedding architectures this engine understands. This engine uses TensorSharp's Embeddings API.</summary>
public static class TensorEmbeddingModels
{
    /// <summary>The backends this one model type runs on.</summary>
    public static IReadOnlySet<TensorBackendKind> Backends { get; } = new HashSet<TensorBackendKind>
    {
        TensorBackendKind.Cpu, TensorBackendKind.Cuda, TensorBackendKind.Metal,
    };

    /// <summary>
    /// Kept as a message only; no Qwen3 architecture appears in Architectures, so such packs fail
    /// ArchitectureOf.
    /// </summary>
    public const string Qwen3EmbeddingRetiredReason = "Qwen3-Embedding models are no longer supported.";

    /// <summary>A BERT-family encoder from a GGUF.</summary>
    public static TensorEmbeddingArchitecture BertGguf { get; } = new(
        "bert-gguf", "bert", 384, new[] { 384, 256, 128, 64 }, 512,
        "[CLS] {instruction}: {text} [SEP]", string.Empty, Backends);

    /// <summary>The recognized architectures.</summary>
    public static IReadOnlyList<TensorEmbeddingArchitecture> Architectures { get; } = [BertGguf];

    /// <summary>The architecture a definition names, or null.</summary>
    public static TensorEmbeddingArchitecture? ArchitectureOf(TensorModelPackDefinition pack) =>
        Architectures.FirstOrDefault(architecture => architecture.Name == pack.RuntimeArchitecture);
}

/// <summary>The acceptance rules for an embedding pack.</summary>
internal static class EmbeddingCompatibility
{
    /// <summary>Throws unless <paramref name="definition"/> is an admissible embedding pack, returning its architecture.</summary>
    internal static TensorEmbeddingArchitecture Validate(TensorModelPackDefinition definition)
    {
        // General pack rules run first, so the embedding checks below can assume a structurally
        // valid definition.
        TensorModelDefinitionValidator.Validate(definition);
        var architecture = definition.Capability == TensorCapability.Embedding
            ? TensorEmbeddingModels.ArchitectureOf(definition) : null;
        // Exactly one artifact, with role "model", and a non-empty backend set wholly within the
        // encoder backends; an empty set would otherwise pass the subset test.
        if (architecture is null || definition.Artifacts.Count != 1 || definition.Artifacts[0].Role != "model"
            || definition.SupportedBackends.Count == 0
            || !definition.SupportedBackends.IsSubsetOf(TensorEmbeddingModels.Backends))
            throw new ArgumentException(
                "An embedding pack requires one supported GGUF model and backends TensorSharp's encoders run on.",
                nameof(definition));
        return architecture;
    }

    /// <summary>Reads the model's shape from the GGUF header values and throws unless the architecture,
    /// pooling, dimensions, and context fit along with a tokenizer this engine can tokenize.</summary>
    internal static TensorEmbeddingArchitecture MatchHeader(IReadOnlyDictionary<string, object?> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing or non-string architecture value becomes null, matches nothing and is reported
        // by the throw below.
        var name = values.GetValueOrDefault("general.architecture") as string;
        var architecture = TensorEmbeddingModels.Architectures.FirstOrDefault(item => item.GgufArchitecture == name)
            ?? throw new InvalidDataException($"GGUF architecture '{name}' is not an embedding architecture this engine runs.");
        // GGUF stores pooling as an unsigned 32-bit value; only 1 through 3 count as pooled, so a
        // header with pooling absent, zero or stored as another integer type is rejected.
        if (values.GetValueOrDefault(name + ".pooling_type") is not (uint and >= 1u and <= 3u))
            throw new InvalidDataException("The GGUF names no embedding pooling; it is not an embedding model.");
        // Dimensions must equal the native width exactly; smaller supported widths are derived
        // from the native vector and never accepted from a header.
        if (values.GetValueOrDefault(name + ".embedding_length") is not uint dimensions || dimensions != architecture.NativeDimensions)
            throw new InvalidDataException($"The GGUF has {values.GetValueOrDefault(name + ".embedding_length") ?? "no"} dimensions; this engine's {name} embeddings have {architecture.NativeDimensions}.");
        // A longer context than the input limit is fine; only a shorter one is rejected, since
        // inputs up to MaximumInputTokens must fit.
        if (values.GetValueOrDefault(name + ".context_length") is not uint context || context < architecture.MaximumInputTokens)
            throw new InvalidDataException($"The GGUF's context of {values.GetValueOrDefault(name + ".context_length") ?? "no"} tokens is below this engine's {architecture.MaximumInputTokens}-token limit.");
        var tokenizer = values.GetValueOrDefault("tokenizer.ggml.model") as string;
        if (tokenizer is not ("bert" or "t5"))
            throw new InvalidDataException($"Tokenizer '{tokenizer}' is not one this engine reads for {name}.");
        return architecture;
    }
}

/// <summary>A checkpoint format's embedding loader.</summary>
internal interface IEmbeddingModelLoader
{
    /// <summary>
    /// The lease is passed in so the loader reads artifacts while the caller keeps them held.
    /// </summary>
    Task<IEmbeddingModel> LoadAsync(TensorModelPackDefinition definition, TensorEmbeddingArchitecture architecture,
        TensorModelPackLease lease, TensorBackendKind backend, CancellationToken token);
}
