/*
 * Lists the pinned whisper.cpp checkpoints this runtime ships as built-in model packs, and
 * identifies any single-artifact pack whose file matches one of them by length and SHA-256. Each
 * entry is built by Create from a variant name, so its file name, key, provenance and download URL
 * all come from the same Repository and Revision constants. Info uses that match to report a
 * model's display id, total size, English-only flag and a support level. A matched English-only or
 * turbo checkpoint, or an unmatched file, reports something other than Supported.
 */
using System.Collections.Frozen;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.STT.Whisper;

public static class TensorSpeechModels
{
    public const string WhisperRuntimeArchitecture = "whisper-ggml";

    /// <summary>
    /// Builds a pack with one "model" artifact that runs on the managed CPU or native CUDA backend.
    /// For example, variant "tiny" gives key "whisper/tiny" and file "ggml-tiny.bin", resolved
    /// under Repository at Revision.
    /// </summary>
    private static TensorModelPackDefinition Create(string variant, long bytes, string hash)
    {
        var file = $"ggml-{variant}.bin";

        // Repository and Revision are declared further down, but they are constants, so Create and
        // the Whisper initializer can use them here.
        return new()
        {
            Key = new($"whisper/{variant}", Revision),
            Capability = TensorCapability.SpeechToText,
            RuntimeArchitecture = WhisperRuntimeArchitecture,
            License = "MIT",
            ProjectUri = new("https://huggingface.co/ggerganov/whisper.cpp"),
            SupportedBackends = new TensorBackendKind[] { TensorBackendKind.CpuManaged, TensorBackendKind.CudaNative }.ToFrozenSet(),
            Artifacts = [new()
            {
                Role = "model",
                RelativePath = file,
                Length = bytes,
                Sha256 = hash,
                Provenance = new(new("https://huggingface.co/"), Repository, Revision, file, "MIT"),
                Sources = [new($"https://huggingface.co/{Repository}/resolve/{Revision}/{file}")]
            }]
        };
    }

    public const string Repository = "ggerganov/whisper.cpp";

    public const string Revision = "5359861c739e955e79d9a303bcbc70fb988958b1";

    /// <summary>
    /// Length alone cannot tell every entry apart: large-v1 and large-v2 have the same byte count,
    /// so only the hash separates them in KnownContent.
    /// </summary>
    public static IReadOnlyList<TensorModelPackDefinition> Whisper { get; } =
    [
        Create("base", 147951465L, "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe"),
        Create("base.en", 147964211L, "a03779c86df3323075f5e796cb2ce5029f00ec8869eee3fdfb897afe36c6d002"),
        Create("large-v1", 3094623691L, "7d99f41a10525d0206bddadd86760181fa920438b6b33237e3118ff6c83bb53d"),
        Create("large-v2", 3094623691L, "9a423fe4d40c82774b6af34115b8b935f34152246eb19e80e376071d3f999487"),
        Create("large-v3-turbo", 1624555275L, "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69"),
        Create("large-v3", 3095033483L, "64d182b440b98d5203c4f9bd541544d84c605196c4f7b845dfa11fb23594d1e2"),
        Create("medium", 1533763059L, "6c14d5adee5f86394037b4e4e8b59f1673b6cee10e3cf0b11bbdbee79c156208"),
        Create("medium.en", 1533774781L, "cc37e93478338ec7700281a7ac30a10128929eb8f427dda2e865faa8f6da4356"),
        Create("small", 487601967L, "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b"),
        Create("small.en", 487614201L, "c6138d6d58ecc8322097e0f987c32f1be8bb0a18532a3f88f734d1bbf9c41e5d"),
        Create("tiny", 77691713L, "be07e048e1e599ad46341c8d2a135645097a538221678b7acdd1b1919c6e1b21"),
        Create("tiny.en", 77704715L, "921e4cf8686fdd993dcd081a5da5b6c365bfde1162e72b08d75ac75289920b1f")
    ];

    /// <summary>
    /// A definition that does not have exactly one artifact never matches a built-in pack and gives
    /// null.
    /// </summary>
    internal static TensorModelPackDefinition? KnownContent(TensorModelPackDefinition definition)
    => definition.Artifacts.Count == 1
        ? KnownContent(definition.Artifacts[0].Length, definition.Artifacts[0].Sha256)
        : null;

    /// <summary>
    /// Returns the first built-in pack whose artifact has this exact length and whose SHA-256
    /// matches, with letter case ignored.
    /// </summary>
    internal static TensorModelPackDefinition? KnownContent(long? length, string hash)
    => Whisper.FirstOrDefault(pack => pack.Artifacts[0].Length == length &&
        string.Equals(pack.Artifacts[0].Sha256, hash, StringComparison.OrdinalIgnoreCase));

    internal static SpeechModelInfo Info(TensorModelPackDefinition definition)
    {
        var known = KnownContent(definition);
        // This is null when the content is unknown. Otherwise it is true only for ids ending in
        // ".en", such as "whisper/tiny.en".
        var english = known?.Key.ModelId.EndsWith(".en", StringComparison.Ordinal);

        // An unmatched pack keeps its own id and reports Unknown support. A match reports
        // Supported only when its id has no ".en" suffix and no "-turbo" suffix, so both
        // "whisper/tiny.en" and "whisper/large-v3-turbo" come out Unsupported.
        return new(
            definition.Key,
            known?.Key.ModelId ?? definition.Key.ModelId,
            definition.Artifacts.Sum(static artifact => artifact.Length),
            english,
            known is null
                ? InferenceSupport.Unknown
                : english == false && !known.Key.ModelId.EndsWith("-turbo", StringComparison.Ordinal)
                    ? InferenceSupport.Supported
                    : InferenceSupport.Unsupported);
    }
}
