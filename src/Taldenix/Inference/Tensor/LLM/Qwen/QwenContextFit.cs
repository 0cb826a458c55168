/*
 * Estimates how many context tokens of a Qwen GGUF model fit in memory. CacheBytesPerToken derives
 * the per-token attention cache size from header metadata. SpareBytes estimates the memory left
 * after the process working set and a safety reserve. Usable divides spare bytes by the per-token
 * cost and caps the result at the declared context length.
 */
using System.Diagnostics;
using System.Globalization;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

internal static class QwenContextFit
{
    /// <summary>
    /// The reserve never drops below 512 MiB.
    /// </summary>
    private const long MinimumReserveBytes = 512L << 20;

    /// <summary>
    /// A non-positive per-token cost leaves the declared length unlimited, and negative spare
    /// memory counts as zero. For example, declared 32768 with 1 GiB spare and 131072 bytes per
    /// token gives 1073741824 / 131072 = 8192 tokens.
    /// </summary>
    public static int Usable(int declaredTokens, long spareBytes, long cacheBytesPerToken) =>
        declaredTokens <= 0 ? 0 :
        cacheBytesPerToken <= 0 ? declaredTokens :
        (int)Math.Min(declaredTokens, Math.Max(0, spareBytes) / cacheBytesPerToken);

    public static long CacheBytesPerToken(IReadOnlyDictionary<string, object?> header, string arch)
    {
        int layers = Number(header, arch + ".block_count");
        int headsQ = Number(header, arch + ".attention.head_count");
        int headsKv = Number(header, arch + ".attention.head_count_kv");
        int embedding = Number(header, arch + ".embedding_length");
        int keyLength = Number(
            header, arch + ".attention.key_length", embedding / headsQ);
        int valueLength = Number(
            header, arch + ".attention.value_length", keyLength);
        // Full-attention layers × KV heads × (key + value length) × 2 bytes per 16-bit element.
        // For example, 28 × 8 × 256 × 2 = 114688 bytes. Overflow throws instead of wrapping.
        long baseBytes = checked((long)QwenModelCompatibility
            .FullAttentionLayers(header, arch, layers) *
            headsKv * (keyLength + valueLength) * sizeof(ushort));
        if (arch != "qwen4exp") return baseBytes;
        // Exact metadata model: baseline cache is always allocated; a nonzero
        // compression ratio adds one indexer key row for the compressed token.
        int indexerHeads = Number(
            header, arch + ".attention.indexer.head_count", 0);
        int indexerKey = Number(
            header, arch + ".attention.indexer.key_length", 0);
        if (indexerHeads <= 0 || indexerKey <= 0) return baseBytes;
        var ratios = header.GetValueOrDefault(
            arch + ".attention.compress_ratios") as Array;
        int compressed = 0;
        // A layer counts only if it is full-attention and has a positive ratio. A missing ratio
        // array, or layers past its end, add nothing.
        for (int layer = 0; layer < layers; layer++)
            if (QwenModelCompatibility.IsQwen4ExpFullAttentionLayer(
                    header, layers, layer) &&
                ratios is not null && layer < ratios.Length &&
                Convert.ToInt32(ratios.GetValue(layer),
                    CultureInfo.InvariantCulture) > 0) compressed++;
        // Each counted layer adds one 16-bit indexer key row. For example, 10 layers × 128 × 2 =
        // 2560 extra bytes.
        return checked(baseBytes + compressed * (long)indexerKey * sizeof(ushort));
    }

    public static long SpareBytes()
    {
        long available = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        using var current = Process.GetCurrentProcess();
        // For example, 16 GiB available gives a 1 GiB reserve. A 3 GiB working set then leaves 12
        // GiB spare.
        long reserve = Math.Max(MinimumReserveBytes, available / 16);
        return Math.Max(
            0, available - Math.Min(available, current.WorkingSet64) - reserve);
    }

    /// <summary>
    /// Values pass through UInt32, so negative values or values above int.MaxValue throw. A missing
    /// key throws InvalidDataException unless a default is given.
    /// </summary>
    private static int Number(IReadOnlyDictionary<string, object?> header,
        string key, int? defaultValue = null) =>
        header.TryGetValue(key, out var value)
            ? checked((int)Convert.ToUInt32(value, CultureInfo.InvariantCulture))
            : defaultValue ?? throw new InvalidDataException("Missing Qwen metadata '" + key + "'.");
}
