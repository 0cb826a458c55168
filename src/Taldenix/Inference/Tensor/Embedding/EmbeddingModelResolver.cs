/*
 * Decides whether a downloaded model candidate can serve as a text-embedding pack by checking its
 * single GGUF artifact. It checks the backend, then picks exactly one artifact and requires
 * complete pack metadata. It then reads only the GGUF header through the artifact reader, matches
 * the header to a known embedding architecture and validates the resulting pack. Every outcome is
 * a resolution carrying compatibility evidence, and only a compatible result carries the resolved
 * pack.
 */
using System.Runtime.CompilerServices;
using Taldenix.Inference.Tensor.Common;
using TensorSharp.Models;

namespace Taldenix.Inference.Tensor.Embedding;

public sealed class EmbeddingModelResolver(ITensorModelSource? source = null, ITensorArtifactReader? reader = null) : TensorModelResolver(source, reader)
{
    /// <summary>
    /// The pack needs one artifact in the "model" role, matched by the "*.gguf" pattern.
    /// </summary>
    public override IReadOnlyList<TensorArtifactRequirement> Requirements => [new("model", "*.gguf", null)];
    public override async Task<TensorModelResolution> ResolveCandidateAsync(TensorModelCandidate candidate, TensorBackendKind backend, ITensorArtifactReader reader, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        cancellationToken.ThrowIfCancellationRequested();
        var evidence = new List<TensorCompatibilityEvidence>();
        // Each rejection copies the evidence gathered so far, so a failure after the header read
        // still reports the "gguf-header" entry, and it returns no pack.
        TensorModelResolution Reject(TensorCompatibilityState state, string code, string message, TensorSourceState sourceState = default) => new(new(state, [new(code, message)], [.. evidence], sourceState), null);
        // A default backend skips this check, so only an explicitly requested backend outside the
        // embedding set is refused.
        if (backend != default && !TensorEmbeddingModels.Backends.Contains(backend)) { return Reject(TensorCompatibilityState.Rejected, "backend-unsupported", "Embeddings run on managed CPU or a GGML backend."); }
        // The artifact path must equal the selected variant exactly; no match or several matches
        // both end in "candidate-unavailable".
        var eligible = candidate.Artifacts.Where(item => item.Path == candidate.Selection.Variant).ToArray();
        if (eligible.Length is not 1) { return Reject(TensorCompatibilityState.Unavailable, "candidate-unavailable", "The selected source artifact is missing or ambiguous."); }
        var artifact = eligible[0];
        // Rejects a length of zero or less, a digest that is not 64 hex characters, or a blank
        // license on either the candidate or the artifact provenance.
        if (artifact.Length is not > 0 || artifact.Sha256 is not { Length: 64 } digest || !digest.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(candidate.License) || string.IsNullOrWhiteSpace(artifact.Provenance.License))
        {
            return Reject(TensorCompatibilityState.Unavailable, "pack-metadata-incomplete", "Every artifact needs a pinned source, length, SHA-256 and license before resolution.");
        }
        // Source exceptions keep their own code and state as Unavailable, format, argument and
        // overflow errors become an "embedding-schema" rejection, and other I/O errors become
        // "metadata-incomplete".
        try
        {
            var header = await new TensorMetadataReader(reader, 67108864).ReadAsync<GgufHeader>(artifact, static stream => GgufHeader.Read(stream, 16777216), cancellationToken).ConfigureAwait(false);
            evidence.Add(new(artifact.Path, "gguf-header", $"GGUF {header.Version}; {header.Tensors.Count} tensors."));
            // This check runs before header matching: a qwen3 header whose pooling type is the
            // unsigned value 3 is refused outright.
            if (header.Values.GetValueOrDefault("general.architecture") is "qwen3" && header.Values.GetValueOrDefault("qwen3.pooling_type") is 3u) { return Reject(TensorCompatibilityState.Rejected, "architecture-retired", "Qwen3-Embedding models are no longer supported."); }
            var architecture = EmbeddingCompatibility.MatchHeader(header.Values);
            var model = TensorResolvedPack.Create(candidate, TensorCapability.Embedding, architecture.Name, architecture.Backends, [TensorResolvedPack.Artifact(artifact, "model", artifact.Path)]);
            // Validation runs on the fully built pack, so an exception it throws that the catch
            // clauses below name is reported instead of returning the pack.
            EmbeddingCompatibility.Validate(model);
            evidence.Add(new(artifact.Path, architecture.Name, "Embedding header accepted: pooling, dimensions, context and tokenizer. Installation verifies all bytes; Load validates the tensors."));
            return new(new(TensorCompatibilityState.Compatible, [], [.. evidence]), model);
        }
        catch (TensorSourceException exception) { return Reject(TensorCompatibilityState.Unavailable, exception.Code, exception.Message, exception.State); }
        catch (Exception exception) when (exception is InvalidDataException or FormatException or ArgumentException or OverflowException) { return Reject(TensorCompatibilityState.Rejected, "embedding-schema", exception.Message); }
        catch (IOException exception) { return Reject(TensorCompatibilityState.Unavailable, "metadata-incomplete", "The embedding GGUF header could not be inspected completely: " + exception.Message); }
    }
}
