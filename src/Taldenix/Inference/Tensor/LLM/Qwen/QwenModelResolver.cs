/*
 * Decides whether a candidate GGUF model pack can run on a chosen backend and, if it can, builds
 * the resolved pack definition that the runtime will load. ResolveCandidateAsync first checks the
 * backend, the selected variant and the pack metadata. It then expands a numbered shard name into
 * the full shard set through CompleteSet and reads every shard and companion header. Next it
 * narrows the backends to those the companions allow and hands the result to
 * QwenModelCompatibility for validation. Each rejection returns a null definition with the
 * evidence gathered so far, and the known exception types are turned into issue codes instead of
 * being thrown to the caller.
 */
using System.Text.RegularExpressions;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Ggml;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

/// <summary>Resolves one complete GGUF representation for text and optionally vision.</summary>
public sealed partial class QwenModelResolver(
    ITensorModelSource? source = null,
    ITensorArtifactReader? reader = null,
    GgmlRuntimeOwner? runtimeOwner = null) : TensorModelResolver(source, reader)
{
    /// <summary>
    /// Falls back to the shared runtime owner; its plan's TargetRid filters which backends count as
    /// compatible.
    /// </summary>
    private readonly GgmlRuntimeOwner _runtimeOwner = runtimeOwner ?? GgmlRuntimeOwner.GetOrCreate();
    /// <summary>
    /// Only the main model must match *.gguf; both companion roles are optional and carry an empty
    /// pattern.
    /// </summary>
    public override IReadOnlyList<TensorArtifactRequirement> Requirements =>
    [
        new("model", "*.gguf", null, false),
        new("vision-projector", string.Empty, null, true),
        new("mtp-draft", string.Empty, null, true)
    ];

    /// <summary>
    /// Shards after the first are published under roles built from this prefix, such as
    /// model-shard-2, matching the roles the manifest assigns below.
    /// </summary>
    public override string? AdditionalArtifactRolePrefix => "model-shard-";

    /// <summary>
    /// Keeps the primary path up to and including its last '/' and appends the companion's file
    /// name, so "repo/q/model.gguf" with "x/mmproj.gguf" gives "repo/q/mmproj.gguf". With no '/',
    /// LastIndexOf gives -1, the slice is empty, and only the file name remains.
    /// </summary>
    protected override string CompanionPath(string role, string path, string primary)
        => primary[..(primary.LastIndexOf('/') + 1)] + Path.GetFileName(path);

    /// <summary>
    /// Returns the shard set for the selected variant in shard order, followed by each companion
    /// role present in ArtifactRoles in CompanionRoles order. Single requires exactly one artifact
    /// with the matching path.
    /// </summary>
    protected override IReadOnlyList<TensorSourceArtifact> SelectArtifacts(TensorModelCandidate candidate)
        => CompleteSet(candidate, candidate.Artifacts.Single(artifact => artifact.Path == candidate.Selection.Variant))
            .Concat(QwenModelCompatibility.CompanionRoles.Where(candidate.ArtifactRoles.ContainsKey)
                .Select(role => candidate.Artifacts.Single(artifact => artifact.Path == candidate.ArtifactRoles[role])))
            .ToArray();

    public override async Task<TensorModelResolution> ResolveCandidateAsync(
        TensorModelCandidate candidate,
        TensorBackendKind backend,
        ITensorArtifactReader reader,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        cancellationToken.ThrowIfCancellationRequested();
        List<TensorCompatibilityEvidence> evidence = [];
        // Captures the evidence list, so a rejection carries every header and schema note recorded
        // before it, and always returns no definition.
        TensorModelResolution Reject(TensorCompatibilityState state, string code, string message, TensorSourceState sourceState = TensorSourceState.Ready)
            => new(new TensorModelEvaluation(state, [new TensorSourceIssue(code, message)], evidence.ToArray(), sourceState), null);

        // At least one backend compatible with the request on the owner's target RID must also be
        // a declared LLM backend.
        var compatible = GgmlRuntimeOwner.CompatibleBackends(backend, _runtimeOwner.Plan.TargetRid);
        if (!compatible.Any(TensorLlmModels.Backends.Contains))
            return Reject(TensorCompatibilityState.Unsupported, "backend-unsupported",
                "This Qwen adapter does not support the selected backend.");
        // Matching is by exact path, so a missing or duplicated variant is reported before any
        // file is read.
        TensorSourceArtifact[] candidates = [.. candidate.Artifacts.Where(entry => entry.Path == candidate.Selection.Variant)];
        if (candidates.Length != 1)
            return Reject(TensorCompatibilityState.Rejected, "variant-missing",
                "The selected artifact is missing or ambiguous in the candidate.");
        TensorSourceArtifact artifact = candidates[0];
        // The extension check ignores case, so ".GGUF" also passes.
        if (!artifact.Path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
            return Reject(TensorCompatibilityState.Unsupported, "format-unsupported", "This Qwen adapter requires GGUF artifacts.");

        try
        {
            // For a shard name this returns every numbered part, and it throws
            // TensorSourceException when one is missing; the first catch clause maps that
            // exception.
            var artifacts = CompleteSet(candidate, artifact);
            var allArtifacts = SelectArtifacts(candidate).ToArray();
            // Checked across shards and companions before any header is read. A null Length fails
            // because `is not > 0` is true for null, and the hash must be exactly 64 hex
            // characters.
            if (string.IsNullOrWhiteSpace(candidate.License)
                || allArtifacts.Any(entry => entry.Length is not > 0 || string.IsNullOrWhiteSpace(entry.Provenance.License)
                    || entry.Sha256?.Length != 64 || !entry.Sha256.All(Uri.IsHexDigit)))
                return Reject(TensorCompatibilityState.Rejected, "pack-metadata-incomplete",
                    "Every artifact needs a pinned source, length, SHA-256 and license before resolution.");

            var metadataReader = new TensorMetadataReader(reader);
            var headers = new List<(TensorSourceArtifact Artifact, GgufHeader Header)>();
            foreach (var item in artifacts)
            {
                // Headers are read in shard order, so headers[0] always belongs to shard 1.
                var header = await metadataReader.ReadAsync(item, stream => GgufHeader.Read(stream), cancellationToken).ConfigureAwait(false);
                headers.Add((item, header));
                evidence.Add(new(item.Path, "gguf-header",
                    $"GGUF {header.Version}; {header.Tensors.Count} tensors; {header.DataOffset} header/alignment bytes."));
                // Only the first shard's general.architecture is compared, and only an exact
                // "qwen3" is turned away; its header evidence has already been recorded.
                if (headers.Count == 1 && header.Values.GetValueOrDefault("general.architecture") is string retiredArchitecture
                    && retiredArchitecture == "qwen3")
                    return Reject(TensorCompatibilityState.Unsupported, "architecture-retired",
                        "Qwen3 models are no longer supported. Qwen 3.5, Qwen 3.5 MoE, Qwen3-Next and Qwen 3.8 Flash Next models are.");
            }
            var companionHeaders = new Dictionary<string, GgufHeader>(StringComparer.Ordinal);
            // Index 0 becomes "model" and later shards take their 1-based number, so three shards
            // give model, model-shard-2 and model-shard-3.
            var manifest = artifacts.Select((item, index) => TensorResolvedPack.Artifact(
                item, index == 0 ? "model" : $"model-shard-{index + 1}", item.Path)).ToList();
            foreach (var role in QwenModelCompatibility.CompanionRoles.Where(candidate.ArtifactRoles.ContainsKey))
            {
                TensorSourceArtifact companion = allArtifacts.Single(item => item.Path == candidate.ArtifactRoles[role]);
                GgufHeader header = await metadataReader.ReadAsync(companion, stream => GgufHeader.Read(stream), cancellationToken).ConfigureAwait(false);
                companionHeaders.Add(role, header);
                evidence.Add(new(companion.Path, "gguf-header",
                    $"GGUF {header.Version}; {header.Tensors.Count} tensors; {header.DataOffset} header/alignment bytes."));
                manifest.Add(TensorResolvedPack.Artifact(companion, role, companion.Path));
            }

            // The allowed backends depend on which roles the manifest holds, so adding a projector
            // or draft can shrink the set that passed the first backend check.
            var companionBackends = QwenModelCompatibility.BackendsFor(manifest.Select(entry => entry.Role));
            if (!compatible.Any(companionBackends.Contains))
                return Reject(TensorCompatibilityState.Unsupported, "backend-unsupported",
                    "This backend cannot run the pack's companion files. A vision projector needs a GGML backend or the managed CPU; an MTP draft needs a GGML backend.");

            // Points the selection at shard 1 even if another shard was chosen, for example
            // model-00003-of-00004.gguf becomes model-00001-of-00004.gguf.
            var resolvedCandidate = candidate with { Selection = candidate.Selection with { Variant = artifacts[0].Path } };
            var definition = TensorResolvedPack.Create(resolvedCandidate, TensorCapability.Text,
                "qwen3-gguf", companionBackends, [.. manifest]);
            // Both checks run on the built definition before any success evidence is added, so a
            // failure leaves only header evidence in the rejection.
            QwenModelCompatibility.Validate(definition);
            QwenModelCompatibility.ValidateHeaders(headers, companionHeaders, definition);
            foreach (var item in companionHeaders.Keys)
                evidence.Add(new(candidate.ArtifactRoles[item], "qwen-companion",
                    item == "vision-projector" ? "vision-projector: CLIP projector accepted" : "mtp-draft: one-layer NextN draft accepted"));
            // The context length is looked up under "<architecture>.context_length" in shard 1's
            // metadata and formatted with the invariant culture.
            string architecture = QwenModelCompatibility.ArchitectureOf(headers[0].Header.Values);
            evidence.Add(new(artifacts[0].Path, "qwen-schema", $"Complete {architecture} tensor, tokenizer, chat-template, dimension, quantization and shard schema accepted by the loading policy."));
            evidence.Add(new(artifacts[0].Path, "context-length",
                Convert.ToString(headers[0].Header.Values[$"{architecture}.context_length"],
                    System.Globalization.CultureInfo.InvariantCulture)!));
            evidence.Add(new(artifacts[0].Path, "backend", $"{backend} has a compatible declared backend. Device availability and model allocation are separate checks."));
            return new TensorModelResolution(new TensorModelEvaluation(TensorCompatibilityState.Compatible, [], evidence.ToArray(), TensorSourceState.Ready), definition);
        }
        catch (TensorSourceException error)
        {
            // Keeps the exception's own code and source state, so shard errors surface as
            // "shards-missing" with IncompatibleSelection.
            return Reject(TensorCompatibilityState.Rejected, error.Code, error.Message, error.State);
        }
        catch (Exception error) when (error is InvalidDataException or NotSupportedException
            or OverflowException or FormatException or ArgumentException)
        {
            return Reject(TensorCompatibilityState.Unsupported, "qwen-schema",
                "The checkpoint metadata does not satisfy this adapter's Qwen GGUF schema: " + error.Message);
        }
        catch (IOException error)
        {
            return Reject(TensorCompatibilityState.Rejected, "metadata-incomplete",
                "The complete checkpoint header could not be inspected: " + error.Message);
        }
    }

    /// <summary>
    /// A name without the shard pattern is a single-file model. For "q/model-00002-of-00003.gguf"
    /// the prefix is "q/model" and the count is 3, so the loop looks for
    /// q/model-00001-of-00003.gguf through q/model-00003-of-00003.gguf. Each must appear exactly
    /// once, and the result is ordered by shard number.
    /// </summary>
    private static TensorSourceArtifact[] CompleteSet(TensorModelCandidate candidate, TensorSourceArtifact selected)
    {
        Match match = ShardName().Match(selected.Path);
        if (!match.Success)
            return [selected];

        int count = int.Parse(match.Groups["count"].Value, System.Globalization.CultureInfo.InvariantCulture);
        int selectedIndex = int.Parse(match.Groups["number"].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Rejects counts or positions outside 1..count, and any count larger than the number of
        // listed artifacts, before searching.
        if (count < 1 || selectedIndex < 1 || selectedIndex > count || count > candidate.Artifacts.Count)
            throw new TensorSourceException(TensorSourceState.IncompatibleSelection, "shards-missing", "The complete numbered shard set is not listed.");

        var result = new TensorSourceArtifact[count];
        for (int zeroBased = 0; zeroBased < count; zeroBased++)
        {
            string path = $"{match.Groups["prefix"].Value}-{zeroBased + 1:D5}-of-{count:D5}.gguf";
            var part = candidate.Artifacts.Where(artifact => artifact.Path == path).ToArray();
            if (part.Length != 1)
                throw new TensorSourceException(TensorSourceState.IncompatibleSelection, "shards-missing", "A required GGUF shard is missing or ambiguous in the candidate.");
            result[zeroBased] = part[0];
        }
        return result;
    }

    /// <summary>
    /// Both numbers must be exactly five digits and the extension must be lowercase ".gguf"; any
    /// other name falls through to the single-file case.
    /// </summary>
    [GeneratedRegex(@"^(?<prefix>.+)-(?<number>\d{5})-of-(?<count>\d{5})\.gguf$", RegexOptions.CultureInvariant)]
    private static partial Regex ShardName();
}
