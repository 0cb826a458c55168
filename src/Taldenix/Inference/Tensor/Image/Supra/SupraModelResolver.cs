/*
 * Decides whether a candidate checkpoint can form a complete Supra2 image pack, and registers that
 * pipeline for setup. The resolver accepts any .pt DiT but pins the text encoder, tokenizer and
 * VAE to TensorImageModels.Supra2Image. It checks size, SHA-256 and license on each artifact,
 * reads only metadata to validate tensor schemas, and collects evidence as it goes. On success it
 * builds a pack definition that SupraModelCompatibility re-checks, and failures are returned as
 * coded rejections rather than thrown. SupraSetup wires the resolver into a settings manager with
 * a CPU/CUDA backend probe.
 */
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;
using TensorSharp.Runtime;

namespace Taldenix.Inference.Tensor.Image.Supra;
internal static class SupraModelCompatibility
{
    /// <summary>
    /// Requires the image capability and the exact architecture string, and exactly four artifacts
    /// that cover the four roles. A duplicated role paired with a missing one therefore fails the
    /// role lookup. The backend list must be non-empty and contain only CPU and CUDA.
    /// </summary>
    public static void Validate(TensorModelPackDefinition definition)
    {
        TensorModelDefinitionValidator.Validate(definition);
        if (definition.Capability != TensorCapability.ImageGeneration || definition.RuntimeArchitecture != "supra2-dit-flan-t5-sd-vae") throw new ArgumentException("The pack is not a Supra2 image pipeline.", nameof(definition));
        string[] required = ["supra-model", "text-model", "text-tokenizer", "vae-model"];
        if (definition.Artifacts.Count != required.Length || required.Any(role => !definition.Artifacts.Any(artifact => artifact.Role == role))) throw new ArgumentException("A Supra pack requires exactly the DiT, text encoder, tokenizer and VAE artifacts.", nameof(definition));
        if (definition.SupportedBackends.Count == 0 || definition.SupportedBackends.Any(backend => backend is not TensorBackendKind.Cpu and not TensorBackendKind.Cuda)) throw new ArgumentException("Supra pack backends must be CPU and/or CUDA.", nameof(definition));
    }
}

public sealed class SupraModelResolver : TensorModelResolver
{
    public SupraModelResolver(
        ITensorModelSource? source = null,
        ITensorArtifactReader? reader = null)
        : base(source, reader) { }

    /// <summary>
    /// The DiT requirement matches any .pt file, while each companion is pinned by file name,
    /// license, length and hash. A companion is located in its repository when the source id is
    /// hugging-face, and otherwise at its first listed remote file.
    /// </summary>
    public override IReadOnlyList<TensorArtifactRequirement> Requirements =>
        [
            new("supra-model", "*.pt"),
            .. TensorImageModels.Supra2Image.Artifacts.Where(item => item.Role != "supra-model").Select(item => new TensorArtifactRequirement(
                item.Role,
                Path.GetFileName(item.RelativePath),
                new TensorArtifactLocation(
                    item.Role,
                    Source is { Id: "hugging-face" }
                        ? new TensorModelLocation.RepositoryArtifact(Source.Id, new TensorCandidateSelection(item.Provenance.Repository, item.Provenance.Revision, item.Provenance.Path))
                        : new TensorModelLocation.RemoteFile(item.Sources[0]),
                    item.Provenance.License, item.Length, item.Sha256)))
        ];

    public override async Task<TensorModelResolution> ResolveCandidateAsync(TensorModelCandidate candidate,
        TensorBackendKind backend, ITensorArtifactReader reader, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        cancellationToken.ThrowIfCancellationRequested();
        var evidence = new List<TensorCompatibilityEvidence>();

        // Builds a rejection with one reason, a snapshot of the evidence gathered so far, and no
        // pack definition.
        TensorModelResolution Reject(
            TensorCompatibilityState state, string code, string message,
            TensorSourceState sourceState = TensorSourceState.Available) =>
            new(new TensorModelEvaluation(
                state,
                [
                    new(code, message)
                ],
                evidence.ToArray(),
                sourceState), null);

        // Auto is accepted alongside CPU and CUDA.
        if (backend is not (TensorBackendKind.Auto or TensorBackendKind.Cpu or TensorBackendKind.Cuda)) return Reject(TensorCompatibilityState.IncompatibleBackend, "backend-unsupported", "This Supra pipeline supports CPU or CUDA.");
        // The primary DiT file is the artifact whose path equals the selected variant; zero or
        // several matches are rejected.
        var primaries = candidate.Artifacts.Where(artifact => artifact.Path == candidate.Selection.Variant).ToArray();
        if (primaries.Length != 1) return Reject(TensorCompatibilityState.IncompatibleVariant, "variant-missing", "The primary artifact is missing or ambiguous.");
        // Failures inside this block become rejections. TensorSourceException keeps its own code
        // and state, parsing and validation errors give supra-schema, and IO errors give
        // metadata-incomplete.
        try
        {
            var primary = primaries[0];
            ValidateIntegrity(primary);
            if (string.IsNullOrWhiteSpace(candidate.License)) return Reject(TensorCompatibilityState.IncompatibleVariant, "candidate-unpinned", "The selected checkpoint needs pinned provenance and license metadata.");
            // Metadata reads are bounded by these byte limits (64 MiB overall, 16 MiB for a parsed
            // header) instead of loading the weights.
            var metadataReader = new TensorMetadataReader(reader, 64 * 1024 * 1024);
            var metadata = await metadataReader.ReadAsync(primary, stream => TorchStateDictionaryFile.InspectMetadata(stream, 16 * 1024 * 1024), cancellationToken).ConfigureAwait(false);
            SupraCheckpointSchema.ValidateDit(metadata.Tensors, metadata.IntegerValues);
            evidence.Add(new(primary.Path, "supra-dit", "Restricted PyTorch ZIP metadata matches the Supra2 DiT, patch/context configuration and unconditional tensor schema."));
            var artifacts = new List<TensorModelArtifactDefinition> { TensorResolvedPack.Artifact(primary, "supra-model", "supra/" + Path.GetFileName(primary.Path)) };
            foreach (var companion in TensorImageModels.Supra2Image.Artifacts.Where(artifact => artifact.Role != "supra-model"))
            {
                // A role missing from ArtifactRoles leaves companionPath null, so the lookup finds
                // only artifacts that have a null path. More than one match makes SingleOrDefault
                // throw InvalidOperationException, which becomes a supra-schema rejection.
                candidate.ArtifactRoles.TryGetValue(companion.Role, out var companionPath);
                var artifact = candidate.Artifacts.SingleOrDefault(item => item.Path == companionPath);
                if (artifact is null) return Reject(TensorCompatibilityState.IncompatibleVariant, "companion-missing", "A required companion artifact is not listed.");
                ValidateIntegrity(artifact);
                // A companion must match the pinned length and hash exactly, with hash letter case
                // ignored.
                if (artifact.Length != companion.Length || !string.Equals(artifact.Sha256, companion.Sha256, StringComparison.OrdinalIgnoreCase)) return Reject(TensorCompatibilityState.IncompatibleVariant, "companion-integrity", "The source metadata does not match the pipeline's pinned companion.");
                if (companion.Role is "text-model" or "vae-model")
                {
                    var companionMetadata = await metadataReader.ReadAsync(artifact, stream => SafetensorsHeader.Read(stream, 16 * 1024 * 1024), cancellationToken).ConfigureAwait(false);
                    // Header entries are converted to SafetensorTensorInfo for the schema checks.
                    // An unknown dtype name makes Enum.Parse throw ArgumentException, which is
                    // reported as supra-schema.
                    var tensors = companionMetadata.Tensors.ToDictionary(entry => entry.Key, entry => new SafetensorTensorInfo
                    {
                        Name = entry.Key,
                        Shape = entry.Value.Shape,
                        Dtype = Enum.Parse<SafetensorDtype>(entry.Value.Dtype, ignoreCase: true),
                        Begin = entry.Value.Begin,
                        End = entry.Value.End
                    }, StringComparer.Ordinal);
                    if (companion.Role == "text-model") SupraCheckpointSchema.ValidateText(tensors); else SupraCheckpointSchema.ValidateVae(tensors);
                    evidence.Add(new(artifact.Path, companion.Role, "Safetensors header and required pipeline tensor schema verified."));
                }
                else
                {
                    // The tokenizer is checked only by its pinned length and hash above; its
                    // contents are not parsed here.
                    evidence.Add(new(artifact.Path, "text-tokenizer", "Pinned Flan-T5 SentencePiece tokenizer identity, size and SHA-256 match the supported vocabulary. Installation verifies its bytes."));
                }
                artifacts.Add(TensorResolvedPack.Artifact(artifact, companion.Role, companion.RelativePath));
            }
            // The assembled definition is checked again by SupraModelCompatibility, and an
            // ArgumentException there also becomes a rejection.
            var definition = TensorResolvedPack.Create(candidate, TensorCapability.ImageGeneration, "supra2-dit-flan-t5-sd-vae", TensorImageModels.Supra2Image.SupportedBackends, artifacts, TensorImageModels.Supra2Image);
            SupraModelCompatibility.Validate(definition);
            return new(new TensorModelEvaluation(TensorCompatibilityState.Supported, [], evidence.ToArray()), definition);
        }
        catch (TensorSourceException exception) { return Reject(TensorCompatibilityState.IncompatibleVariant, exception.Code, exception.Message, exception.State); }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or JsonException or OverflowException or ArgumentException or InvalidOperationException)
        { return Reject(TensorCompatibilityState.IncompatibleBackend, "supra-schema", "The checkpoint metadata does not satisfy this adapter's complete Supra2 pipeline schema: " + exception.Message); }
        catch (IOException exception)
        { return Reject(TensorCompatibilityState.IncompatibleVariant, "metadata-incomplete", "The complete checkpoint metadata could not be inspected: " + exception.Message); }
    }

    /// <summary>
    /// Throws rather than returns, so ResolveCandidateAsync turns the failure into a rejection with
    /// the pack-metadata-incomplete code. A null or non-positive length, a hash that is not 64 hex
    /// digits, or a blank license each fail.
    /// </summary>
    private static void ValidateIntegrity(TensorSourceArtifact artifact)
    {
        if (artifact.Length is not > 0 || artifact.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(artifact.Provenance.License))
            throw new TensorSourceException(TensorSourceState.IncompatiblePack, "pack-metadata-incomplete", "Every pipeline artifact requires a known size, SHA-256 and license.");
    }
}

public static class SupraSetup
{
    public static InferenceSetupDefinition Definition { get; } = new(
        Implementation: new InferenceImplementationDescriptor("taldenix.tensor.supra2-img", "Taldenix Tensor Supra2-IMG",
            InferenceImplementationKind.Tensor, [InferenceTask.ImageGeneration]),
        Description: "In-process Supra2 image generation using a complete DiT, text encoder, tokenizer and VAE pack.");

    /// <summary>
    /// When no probe is supplied, the CPU/CUDA probe is used with CudaBackend.IsAvailable. The new
    /// resolver receives the same source and reader.
    /// </summary>
    public static TensorSettingsManager CreateSettingsManager(
        ISetupCommitTarget<TensorSetupChanges> target,
        ITensorModelPackManager packs,
        ITensorModelList models,
        ITensorImageInference? instance = null,
        ITensorModelSource? source = null,
        ITensorArtifactReader? reader = null,
        ITensorBackendProbe? backendProbe = null)
        => new(
            Definition,
            target,
            models,
            packs,
            instance, backendProbe ?? TensorBackendProbes.CpuCuda(TensorSharp.Cuda.CudaBackend.IsAvailable), new SupraModelResolver(source, reader));
}
