using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Which thinking levels are offered, how they are labelled, and the form in which they are stored.</summary>
public static class ThinkingLevels
{
    /// <summary>The known levels the model accepts, in their known order; without an accepted set, every known level but None.</summary>
    public static IReadOnlyList<LlmReasoningLevel> Offered(IReadOnlySet<LlmReasoningLevel>? accepted)
    {
        // A null set offers every known level except None; a given set filters the known list and
        // keeps its order.
        return [.. LlmReasoningLevel.Known.Where(level => accepted?.Contains(level) ?? level != LlmReasoningLevel.None)];
    }

    /// <summary>
    /// Throws for any level outside the seven listed here.
    /// </summary>
    public static string Label(LlmReasoningLevel level)
    {
        if (level == LlmReasoningLevel.None) return "None";
        if (level == LlmReasoningLevel.Minimal) return "Minimal";
        if (level == LlmReasoningLevel.Low) return "Low";
        if (level == LlmReasoningLevel.Medium) return "Medium";
        if (level == LlmReasoningLevel.High) return "High";
        if (level == LlmReasoningLevel.ExtraHigh) return "Extra high";
        if (level == LlmReasoningLevel.Maximum) return "Maximum";
        throw new ArgumentOutOfRangeException(nameof(level), level, "The thinking level is not a known reasoning level.");
    }

    /// <summary>The stored form: the level's value with each hyphen-separated part capitalized and the parts joined.</summary>
    public static string SettingValue(LlmReasoningLevel level)
        => string.Concat(level.Value.Split('-').Select(part => char.ToUpperInvariant(part[0]) + part[1..]));

    public static LlmReasoningLevel FromSettingValue(string value)
    {
        // When nothing matches, FirstOrDefault yields the default level, so the comparison is
        // repeated to tell a real match from that fallback.
        var level = LlmReasoningLevel.Known.FirstOrDefault(level => string.Equals(SettingValue(level), value, StringComparison.Ordinal));
        return string.Equals(SettingValue(level), value, StringComparison.Ordinal)
            ? level : throw new ArgumentException($"'{value}' is not a thinking level.", nameof(value));
    }
}
