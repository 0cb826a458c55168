/*
 * Derives per-model xAI settings from the connection's catalog entry: reasoning levels and
 * default, tool-call streaming, backend search and an idle timeout, held in the XaiModelProfile
 * record. Models without an entry get Unknown, which offers every level. MapReasoning then fits a
 * requested level to what a profile offers.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using global::System.Collections.Frozen;
using global::System.Text.Json;

internal static class XaiModelProfiles
{
    /// <summary>
    /// Each flag is on only for a JSON true. Each field may use snake or camel case, except
    /// reasoning_efforts, which is read only in snake case. The idle timeout needs a positive whole
    /// number of seconds, raised to at least 10: 5 gives 10 s, 30 gives 30 s, 0 gives none. Entries
    /// with unknown or non-string values are skipped, and the last one marked default wins. An
    /// array with no usable entry yields an empty set.
    /// </summary>
    internal static XaiModelProfile Get(LlmConnection connection, string modelId)
    { var entry = XaiCatalog.FindModel(connection.Catalog, modelId)?.CatalogEntry; if (entry is not JsonElement catalog) return Unknown; var supported = XaiFields.TryGet(catalog, "stream_tool_calls", "streamToolCalls", out var stream) && stream.ValueKind == JsonValueKind.True; var backend_search = XaiFields.TryGet(catalog, "supports_backend_search", "supportsBackendSearch", out var search) && search.ValueKind == JsonValueKind.True; TimeSpan? idle = XaiFields.TryGet(catalog, "inference_idle_timeout_secs", "inferenceIdleTimeoutSecs", out var timeout) && timeout.ValueKind == JsonValueKind.Number && timeout.TryGetInt32(out var seconds) && seconds > 0 ? TimeSpan.FromSeconds(Math.Max(10, seconds)) : null; if (!catalog.TryGetProperty("reasoning_efforts", out var efforts) || efforts.ValueKind != JsonValueKind.Array) return Unknown with { StreamsToolCalls = supported, IdleTimeout = idle, SearchesOnBackend = backend_search }; var levels = new HashSet<LlmReasoningLevel>(); LlmReasoningLevel? model_default = null; foreach (var option in efforts.EnumerateArray()) { if (option.ValueKind != JsonValueKind.Object || !option.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.String || Level(value.GetString()) is not { } level) continue; levels.Add(level); if (option.TryGetProperty("default", out var @default) && @default.ValueKind == JsonValueKind.True) model_default = level; } return new XaiModelProfile(levels.ToFrozenSet(), model_default, supported, idle, backend_search); }
    /// <summary>
    /// The requested level in the model's own vocabulary: the level itself when the model offers it,
    /// else the nearest offered level below it, else the nearest above. No request, or a model that
    /// offers no levels, leaves the request as it is.
    /// </summary>
    internal static LlmReasoningLevel? MapReasoning(IReadOnlySet<LlmReasoningLevel> levels, LlmReasoningLevel? requested)
        => requested is not { } level || levels.Count == 0 || levels.Contains(level) ? requested
            : levels.Where(offered => offered < level).DefaultIfEmpty(levels.Min()).Max();
    /// <summary>
    /// Unrecognised words yield null, which Get treats as an entry to skip.
    /// </summary>
    private static LlmReasoningLevel? Level(string? word) => word switch { "none" => LlmReasoningLevel.None, "minimal" => LlmReasoningLevel.Minimal, "low" => LlmReasoningLevel.Low, "medium" => LlmReasoningLevel.Medium, "high" => LlmReasoningLevel.High, "xhigh" => LlmReasoningLevel.ExtraHigh, "max" => LlmReasoningLevel.Maximum, _ => null };
    /// <summary>
    /// Fallback profile: every known reasoning level, no default, no streaming, no idle timeout and
    /// no backend search.
    /// </summary>
    private static readonly XaiModelProfile Unknown = new(LlmReasoningEffort.Levels(), null, false, null, false);
}
internal sealed record XaiModelProfile(System.Collections.Generic.IReadOnlySet<Taldenix.Inference.Common.LLM.LlmReasoningLevel> ReasoningLevels, Taldenix.Inference.Common.LLM.LlmReasoningLevel? DefaultReasoningLevel, bool StreamsToolCalls, System.TimeSpan? IdleTimeout, bool SearchesOnBackend);
