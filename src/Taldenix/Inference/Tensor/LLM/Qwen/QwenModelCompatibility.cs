/*
 * Checks that a Qwen model pack definition and its GGUF checkpoint fit this adapter before the
 * model is loaded. Validate looks only at the pack's declared artifacts and backends. The public
 * ValidateCheckpoint works from a parsed GgufFile, and ValidateHeaders works from per-shard
 * headers. Both wrap their input in a CheckpointMetadata record and pass it, with the companions'
 * metadata, to the private ValidateCheckpoint. That method checks the version, architecture,
 * dimensions, tokenizer, shard set, tensor shapes, hybrid layer layout and companions. Definition
 * problems throw ArgumentException, and file-content problems throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TensorSharp.Runtime;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

using Taldenix.Inference.Tensor.Common;

internal static partial class QwenModelCompatibility
{
    /// <summary>
    /// Values accepted for general.architecture, matched ordinally and therefore case-sensitively.
    /// </summary>
    internal static readonly IReadOnlySet<string> Architectures = new HashSet<string>(["qwen35", "qwen35moe", "qwen3next", "qwen4exp"], StringComparer.Ordinal);
    /// <summary>
    /// The only artifact roles allowed besides "model" and "model-shard-*"; each may appear at most
    /// once in a pack.
    /// </summary>
    internal static readonly string[] CompanionRoles = ["vision-projector", "mtp-draft"];

    /// <summary>The backends a pack with these artifact roles can run on; every role of a Qwen pack runs on both CUDA backends.</summary>
    internal static IReadOnlySet<TensorBackendKind> BackendsFor(IEnumerable<string> roles)
    {
        ArgumentNullException.ThrowIfNull(roles);
        return TensorLlmModels.Backends;
    }

    /// <summary>
    /// The shared definition validator runs first, so the checks below assume a structurally valid
    /// definition.
    /// </summary>
    public static void Validate(TensorModelPackDefinition definition)
    {
        TensorModelDefinitionValidator.Validate(definition);
        // Because && binds tighter than ||, an artifact fails when its path does not end in
        // ".gguf" (any case) or its role is none of "model", "model-shard-*" or a companion role.
        // For example, a pack holding model.gguf plus two "vision-projector" artifacts is rejected
        // by the last clause.
        if (definition.Capability != TensorCapability.TextInference ||
            definition.RuntimeArchitecture != "qwen3-gguf" ||
            definition.Artifacts.Count(artifact => artifact.Role == "model") != 1 ||
            definition.Artifacts.Any(artifact => !artifact.RelativePath.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) ||
                                                  artifact.Role != "model" &&
                                                  !artifact.Role.StartsWith("model-shard-", StringComparison.Ordinal) &&
                                                  !CompanionRoles.Contains(artifact.Role, StringComparer.Ordinal)) ||
            CompanionRoles.Any(role => definition.Artifacts.Count(artifact => artifact.Role == role) > 1))
            throw new ArgumentException("A Qwen pack requires its GGUF model and any complete companion shards.", nameof(definition));
        // Every declared backend must be in the set BackendsFor returns, and an empty declaration
        // is rejected outright.
        if (definition.SupportedBackends.Count == 0 ||
            definition.SupportedBackends.Any(backend =>
                !BackendsFor(definition.Artifacts.Select(static artifact => artifact.Role)).Contains(backend)))
            throw new ArgumentException("The Qwen pack declares an unsupported backend.", nameof(definition));
    }

    /// <summary>
    /// Companion files contribute only their metadata; their tensors are never inspected.
    /// </summary>
    public static void ValidateCheckpoint(GgufFile file, IReadOnlyDictionary<string, GgufFile> companions, TensorModelPackDefinition definition)
        => ValidateCheckpoint(
            new CheckpointMetadata(file.Version, (IReadOnlyDictionary<string, object>)file.Metadata, file.Tensors, file.FilePaths),
            companions.ToDictionary(static pair => pair.Key, static pair => (IReadOnlyDictionary<string, object>)pair.Value.Metadata, StringComparer.Ordinal),
            definition);

    /// <summary>
    /// Header-only path. Each shard is checked against the first one, the shard tensor tables are
    /// merged into one, and each tensor's byte range is bounded by its own file's length. The
    /// merged view then goes through the shared checkpoint check. files must be non-empty because
    /// files[0] is read.
    /// </summary>
    internal static void ValidateHeaders(IReadOnlyList<(TensorSourceArtifact File, GgufHeader Header)> files, IReadOnlyDictionary<string, GgufHeader> companions, TensorModelPackDefinition definition)
    {
        var tensors = new Dictionary<string, GgufTensorInfo>(StringComparer.Ordinal);
        for (int shard = 0; shard < files.Count; shard++)
        {
            var header = files[shard].Header;
            var metadata = new CheckpointMetadata(header.Version, header.Values, header.Tensors, [files[shard].File.Path]);
            // split.count defaults to 1, so an unsplit header is valid only when it is the sole
            // file. split.no defaults to the shard's own index, so a missing value passes. The
            // architecture is compared only when this shard declares one.
            if (header.Version != files[0].Header.Version ||
                metadata.GetUint32("split.count", 1) != (uint)files.Count ||
                metadata.GetUint32("split.no", (uint)shard) != (uint)shard ||
                metadata.GetString("general.architecture") is { } shardArchitecture &&
                shardArchitecture != files[0].Header.Values.GetValueOrDefault("general.architecture") as string)
                throw new InvalidDataException("Inconsistent GGUF shard metadata.");
            foreach (var tensor in header.Tensors.Values)
            {
                // Tensor names must be unique across all shards, not just within one file.
                if (!tensors.TryAdd(tensor.Name, tensor))
                    throw new InvalidDataException("Duplicate GGUF tensor across shards.");
                long bytes = TensorBytes(tensor);
                // Data offset plus tensor offset plus byte size marks where the tensor ends.
                // checked makes an overflowing sum throw OverflowException instead of wrapping
                // past the length test.
                if (checked(header.DataOffset + (long)tensor.Offset + bytes) > header.FileLength)
                    throw new InvalidDataException("GGUF tensor storage exceeds the artifact length.");
            }
        }
        // The merged checkpoint takes its version and metadata from the first shard and lists
        // every shard's path.
        var first = files[0].Header;
        ValidateCheckpoint(
            new CheckpointMetadata(first.Version, first.Values, tensors, [.. files.Select(static file => file.File.Path)]),
            companions.ToDictionary(static pair => pair.Key, static pair => (IReadOnlyDictionary<string, object>)pair.Value.Values, StringComparer.Ordinal),
            definition);
    }

    /// <summary>
    /// Also throws when the key is missing or holds a non-string value.
    /// </summary>
    internal static string ArchitectureOf(IReadOnlyDictionary<string, object> header)
    {
        if (header.GetValueOrDefault("general.architecture") is not string architecture || !Architectures.Contains(architecture))
            throw new InvalidDataException("This adapter requires a Qwen 3.5 family or Qwen 3.8 Flash Next GGUF.");
        return architecture;
    }

    private static void ValidateCheckpoint(CheckpointMetadata file, Dictionary<string, IReadOnlyDictionary<string, object>> companions, TensorModelPackDefinition definition)
    {
        uint version = file.Version;
        if (version is not 2 and not 3)
            throw new InvalidDataException("This adapter requires GGUF version 2 or 3.");

        // The architecture is resolved first because every dimension key below is prefixed with
        // it.
        string architecture = ArchitectureOf(file.Values);
        int layers = Positive(file, architecture + ".block_count");
        int hidden = Positive(file, architecture + ".embedding_length");
        int query = Positive(file, architecture + ".attention.head_count");
        int kv = Positive(file, architecture + ".attention.head_count_kv");
        // context_length is only required to be positive; its value is not kept.
        Positive(file, architecture + ".context_length");
        // key_length defaults to hidden / query, so 4096 and 32 give 128. kv is at least 1, so the
        // modulo is safe. For example, 32 query heads with 8 KV heads pass, while 6 KV heads fail.
        if (checked((int)file.GetUint32(architecture + ".attention.key_length", (uint)(hidden / query))) <= 0 || kv > query || query % kv != 0)
            throw new InvalidDataException("Incompatible Qwen attention dimensions.");
        var vocabulary = file.GetStringArray("tokenizer.ggml.tokens") ?? throw new InvalidDataException("Missing tokenizer vocabulary.");
        // Requires the "gpt2" BPE tokenizer, non-empty merges and a non-blank chat template.
        if (vocabulary.Length == 0 || file.GetString("tokenizer.ggml.model") != "gpt2" ||
            file.GetStringArray("tokenizer.ggml.merges") is not { Length: > 0 } ||
            string.IsNullOrWhiteSpace(file.GetString("tokenizer.chat_template")))
            throw new InvalidDataException("Qwen requires its BPE tokenizer and chat template metadata.");
        // The shard count must equal the number of "model" and "model-shard-*" artifacts and the
        // number of file paths. The file names, without directories, are compared as sorted lists,
        // so shard order does not matter.
        int shardCount = checked((int)file.GetUint32("split.count", 1));
        var artifacts = definition.Artifacts.Where(artifact => artifact.Role == "model" || artifact.Role.StartsWith("model-shard-", StringComparison.Ordinal)).ToArray();
        if (shardCount != artifacts.Length || file.FilePaths.Count != shardCount ||
            !file.FilePaths.Select(Path.GetFileName).Order(StringComparer.Ordinal)
                .SequenceEqual(artifacts.Select(artifact => Path.GetFileName(artifact.RelativePath)).Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new InvalidDataException("The Qwen pack does not contain the complete declared shard set.");
        // No file lengths are available here. This loop only makes TensorBytes reject unknown
        // types and shapes and makes an overflowing offset-plus-size throw.
        foreach (var tensor in file.Tensors.Values)
        {
            long bytes = TensorBytes(tensor);
            _ = checked((long)tensor.Offset + bytes);
        }
        // GGUF lists the embedding width first and the vocabulary size second.
        Shape(file, "token_embd.weight", hidden, vocabulary.Length);
        // For qwen4exp only the presence of the output norm tensor is checked; the other
        // architectures need an output_norm of length hidden.
        if (architecture == "qwen4exp")
        {
            if (!file.Tensors.ContainsKey("output_hc_norm.weight"))
                throw new InvalidDataException("Qwen tensor 'output_hc_norm.weight' is missing.");
        }
        else
            Shape(file, "output_norm.weight", hidden);
        // output.weight is optional, but when present it must have the embedding's shape.
        if (file.Tensors.ContainsKey("output.weight"))
            Shape(file, "output.weight", hidden, vocabulary.Length);
        ValidateHybridLayers(file, architecture, layers);
        if (companions.Count > 0 && architecture != "qwen4exp")
            throw new InvalidDataException("Vision projector and MTP draft files are supported for Qwen 3.8 Flash Next (qwen4exp) models only.");
        if (companions.TryGetValue("vision-projector", out var projector) &&
            projector.GetValueOrDefault("general.architecture") as string is not "clip")
            throw new InvalidDataException("The vision projector must be a CLIP projector GGUF.");
        // The draft must declare exactly one NextN layer and set the shared-target-tensors flag to
        // true. A missing nextn_predict_layers key fails, and any split.count other than 1 fails.
        // Convert.ToUInt32 throws if a value is not numeric.
        if (companions.TryGetValue("mtp-draft", out var draft) &&
            (draft.GetValueOrDefault("general.architecture") as string is not "qwen4exp" ||
             !draft.TryGetValue("qwen4exp.nextn_predict_layers", out var draftHeads) ||
             Convert.ToUInt32(draftHeads, CultureInfo.InvariantCulture) != 1U ||
             draft.GetValueOrDefault("qwen4exp.nextn_shared_target_tensors") is not true ||
             draft.TryGetValue("split.count", out var draftShards) && Convert.ToUInt32(draftShards, CultureInfo.InvariantCulture) != 1U))
            throw new InvalidDataException("The MTP draft must be a single qwen4exp GGUF with one NextN layer that shares the target model's tensors.");
    }

    /// <summary>
    /// The five SSM sizes must be positive, and at least one layer must use full attention.
    /// </summary>
    private static void ValidateHybridLayers(CheckpointMetadata file, string arch, int layers)
    {
        foreach (var suffix in new[] { "ssm.inner_size", "ssm.state_size", "ssm.group_count", "ssm.time_step_rank", "ssm.conv_kernel" })
            Positive(file, arch + "." + suffix);
        if (FullAttentionLayers(file.Values, arch, layers) <= 0)
            throw new InvalidDataException("The Qwen layer layout has no full-attention layer.");
        // Hybrid SSM/attention layers need at least four tensors each;
        // a shorter set cannot be complete.
        if (layers > file.Tensors.Count / 4)
            throw new InvalidDataException("The Qwen layer tensor set is incomplete.");
    }

    /// <summary>
    /// Three layouts are tried in order. qwen4exp is decided per layer. Otherwise a layer_types
    /// array of exactly `layers` entries counts every entry that is not "linear_attention".
    /// Otherwise the count is layers / interval with a default interval of 4, so 48 layers give 12.
    /// An interval larger than layers yields 0, which ValidateHybridLayers rejects.
    /// </summary>
    internal static int FullAttentionLayers(IReadOnlyDictionary<string, object> header, string arch, int layers)
    {
        if (arch == "qwen4exp")
            return Enumerable.Range(0, layers).Count(layer => IsQwen4ExpFullAttentionLayer(header, layers, layer));
        if (header.GetValueOrDefault(arch + ".layer_types") is string[] layerTypes && layerTypes.Length == layers)
            return layerTypes.Count(static type => !string.Equals(type, "linear_attention", StringComparison.OrdinalIgnoreCase));
        uint interval = header.GetValueOrDefault(arch + ".full_attention_interval") is { } value
            ? Convert.ToUInt32(value, CultureInfo.InvariantCulture) : 4U;
        if (interval is < 1 or > int.MaxValue)
            throw new InvalidDataException("Invalid Qwen full-attention interval.");
        return layers / (int)interval;
    }

    /// <summary>
    /// A recurrent_layers array of at least `layers` entries marks full attention with 0. Otherwise
    /// every interval-th layer, counted from 1, uses full attention: with interval 4 these are
    /// 0-based layers 3, 7, 11. Unlike FullAttentionLayers, an interval of 0 falls back to 4 here.
    /// layer + 1L is computed as long so it cannot overflow.
    /// </summary>
    internal static bool IsQwen4ExpFullAttentionLayer(IReadOnlyDictionary<string, object> header, int layers, int layer)
    {
        if (header.GetValueOrDefault("qwen4exp.attention.recurrent_layers") is Array recurrent && recurrent.Length >= layers)
            return Convert.ToUInt32(recurrent.GetValue(layer), CultureInfo.InvariantCulture) == 0;
        uint interval = header.GetValueOrDefault("qwen4exp.full_attention_interval") is { } value
            ? Convert.ToUInt32(value, CultureInfo.InvariantCulture) : 4U;
        if (interval == 0)
            interval = 4;
        return (layer + 1L) % interval == 0;
    }

    /// <summary>
    /// Requires a defined GGML type, one to four dimensions each between 1 and int.MaxValue, and a
    /// first dimension that is a multiple of the type's block size. Bytes are elements / block size
    /// * type size. For example, shape [4096, 32000] with a block size of 32 and 18 bytes per block
    /// gives 131,072,000 / 32 * 18 = 73,728,000.
    /// </summary>
    private static long TensorBytes(GgufTensorInfo tensor)
    {
        if (!Enum.IsDefined(tensor.Type))
            throw new InvalidDataException($"Tensor '{tensor.Name}' uses GGML tensor type {(uint)tensor.Type}, a quantization this engine cannot decode.");
        int dimensions = tensor.Shape.Length;
        if (dimensions is < 1 or > 4 || tensor.Shape.Any(static dimension => dimension == 0 || dimension > int.MaxValue) ||
            (long)tensor.Shape[0] % GgufFile.GetBlockSize(tensor.Type) != 0)
            throw new InvalidDataException("Unsupported Qwen tensor dimensions.");
        long elements = 1;
        foreach (var dimension in tensor.Shape)
            elements = checked(elements * (long)dimension);
        return checked(elements / GgufFile.GetBlockSize(tensor.Type) * GgufFile.GetTypeSize(tensor.Type));
    }

    /// <summary>
    /// A missing key reads as 0 through GetUint32's default and is rejected like any value outside
    /// 1..int.MaxValue.
    /// </summary>
    private static int Positive(CheckpointMetadata file, string name)
    {
        uint value = file.GetUint32(name);
        if (value is < 1 or > int.MaxValue)
            throw new InvalidDataException("Missing or invalid Qwen dimensions.");
        return (int)value;
    }

    /// <summary>
    /// The dimension list must match exactly in count and order.
    /// </summary>
    private static void Shape(CheckpointMetadata file, string name, params int[] dimensions)
    {
        if (!file.Tensors.TryGetValue(name, out var tensor) || !tensor.Shape.SequenceEqual(dimensions.Select(static value => (ulong)value)))
            throw new InvalidDataException("Qwen tensor '" + name + "' has a missing or incompatible shape.");
    }

    /// <summary>
    /// A typed view over header values shared by both validation paths. GetString and
    /// GetStringArray return null when the key is missing or the value has another type. GetUint32
    /// returns its default when the key is missing and lets Convert throw on a value it cannot
    /// convert.
    /// </summary>
    private sealed record CheckpointMetadata(
        uint Version,
        IReadOnlyDictionary<string, object> Values,
        IReadOnlyDictionary<string, GgufTensorInfo> Tensors,
        IReadOnlyList<string> FilePaths)
    {
        public string? GetString(string key) => Values.TryGetValue(key, out var value) ? value as string : null;

        public string[]? GetStringArray(string key) => Values.TryGetValue(key, out var value) ? value as string[] : null;

        public uint GetUint32(string key, uint defaultValue = 0) => Values.TryGetValue(key, out var value) ? Convert.ToUInt32(value, CultureInfo.InvariantCulture) : defaultValue;
    }
}
