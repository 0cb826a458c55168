/*
 * Resolves a Whisper speech-to-text candidate into a model pack. The backend is checked first,
 * then the single artifact whose path equals the selected variant is found. That artifact must
 * match known published content by length and SHA-256, and both license fields must be filled. Its
 * header is then read and its English-only and translation flags are compared with the published
 * info. Every failure becomes a resolution with a state and code but no pack.
 */
using System.Runtime.CompilerServices;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.STT.Whisper;

public sealed class WhisperModelResolver : TensorModelResolver
{
    public WhisperModelResolver(ITensorModelSource? source = null, ITensorArtifactReader? reader = null)
        : base(source, reader) { }

    /// <summary>
    /// One artifact role, "model", matched by "*.bin"; the pack built below binds the chosen
    /// artifact to this same role name.
    /// </summary>
    public override IReadOnlyList<TensorArtifactRequirement> Requirements =>
    [
        new("model", "*.bin")
    ];

    /// <summary>
    /// Returns a compatibility report paired with a pack; the pack is non-null only on the
    /// Compatible path.
    /// </summary>
    public override async Task<TensorModelResolution> ResolveCandidateAsync(
        TensorModelCandidate candidate, TensorBackendKind backend, ITensorArtifactReader reader,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        cancellationToken.ThrowIfCancellationRequested();
        // Auto, Cpu and Cuda, the kinds the packs and the engine use, are accepted; any other
        // backend is rejected before the candidate's artifacts are examined.
        if (backend is not TensorBackendKind.Auto and not TensorBackendKind.Cpu and not TensorBackendKind.Cuda)
            return Unmatchable(TensorCompatibilityState.Incompatible, "backend-unsupported", "This adapter supplies CPU and GGML CUDA runtimes.");
        // Matching is exact path equality, so zero matches and two or more matches with the same
        // path are both rejected as unavailable.
        TensorSourceArtifact[] matches = candidate.Artifacts.Where(item => item.Path == candidate.Selection.Variant).ToArray();
        if (matches.Length != 1) return Unmatchable(TensorCompatibilityState.MetadataUnavailable, "candidate-unavailable", "The selected source artifact is missing or ambiguous.");
        TensorSourceArtifact artifact = matches[0];
        // Content is identified only by length plus hash; unrecognized content is never opened for
        // header inspection.
        TensorModelPackDefinition? known = TensorSpeechModels.KnownContent(artifact.Length, artifact.Sha256);
        if (known is null || string.IsNullOrWhiteSpace(candidate.License) || string.IsNullOrWhiteSpace(artifact.Provenance.License))
            return Unmatchable(TensorCompatibilityState.MetadataUnavailable, "whisper-content-unverified", "Resolution currently verifies the twelve published Whisper weight sets by their pinned size and SHA-256; other content requires further compatibility evidence.");
        try
        {
            // The header is read through the reader argument, not one held by the base class.
            WhisperModelMetadata metadata = await new TensorMetadataReader(reader)
                .ReadAsync(artifact, WhisperCompatibility.Inspect, cancellationToken).ConfigureAwait(false);
            var published = TensorSpeechModels.Info(known);
            // For example, a header claiming English-only on content known as multilingual is
            // rejected as Incompatible.
            if (metadata.EnglishOnly != published.EnglishOnly ||
                metadata.SupportsTranslation != published.SupportsTranslationToEnglish)
                return Unmatchable(TensorCompatibilityState.Incompatible, "whisper-header", "The checkpoint header disagrees with its declared weight identity.");
            // Supported backends come from the known definition, not from the requested backend.
            TensorModelPackDefinition pack = TensorResolvedPack.Create(candidate, TensorCapability.SpeechToText,
                "whisper-ggml", known.SupportedBackends, [TensorResolvedPack.Artifact(artifact, "model", artifact.Path)], known);
            // This call sits inside the try, so it can still end in a result without a pack if it
            // throws one of the exception types caught below.
            WhisperCompatibility.Validate(pack);
            return new(new(TensorCompatibilityState.Compatible, [],
                [new(artifact.Path, "whisper-ggml", "Published content identity and actual GGML architecture/vocabulary header verified. Installation verifies all bytes; Load validates the native checkpoint.")],
                TensorSourceState.Acceptable), pack);
        }
        catch (TensorSourceException exception)
        {
            // Keeps the exception's own code, message and source state, whereas Unmatchable always
            // reports the source as Acceptable.
            return new(new(TensorCompatibilityState.MetadataUnavailable, [new(exception.Code, exception.Message)], [], exception.State), null);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or OverflowException)
        { return Unmatchable(TensorCompatibilityState.Incompatible, "whisper-header", "The model metadata is not supported by this Whisper adapter: " + exception.Message); }
        catch (IOException exception)
        { return Unmatchable(TensorCompatibilityState.MetadataUnavailable, "whisper-metadata-incomplete", "The model header could not be inspected completely: " + exception.Message); }
    }

    /// <summary>
    /// Builds a report with one issue and no notes, marks the source Acceptable, and returns no
    /// pack.
    /// </summary>
    internal static TensorModelResolution Unmatchable(TensorCompatibilityState state, string code, string message)
        => new(new(state, [new(code, message)], [], TensorSourceState.Acceptable), null);
}
