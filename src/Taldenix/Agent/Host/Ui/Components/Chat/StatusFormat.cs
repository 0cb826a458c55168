/*
 * Turns token and context usage snapshots into display text for the chat status area: compact
 * k/M/B counts, a lead sentence and a multi-line tooltip. Compact counts use invariant culture;
 * the other strings group digits by the current culture.
 */
using System.Globalization;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

internal static class StatusFormat
{
    private static readonly string[] Suffixes = ["k", "M", "B"];

    /// <summary>
    /// Divides by 1,000 per suffix step, then rounds to about three significant digits; e.g. 1,234
    /// becomes 1.234, rounds to 1.23 and prints "1.23k". Past "B" the loop stops, so
    /// 5,000,000,000,000 gives "5000B".
    /// </summary>
    internal static string Abbreviate(long value)
    {
        if (value < 1_000)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
        var scaled = (double)value;
        var suffixIndex = -1;
        while (scaled >= 1_000 && suffixIndex < Suffixes.Length - 1)
        {
            scaled /= 1_000;
            suffixIndex += 1;
        }
        scaled = Math.Round(scaled, scaled >= 100 ? 0 : scaled >= 10 ? 1 : 2, MidpointRounding.AwayFromZero);
        // Rounding can reach 1,000 again: 999,950 scales to 999.95 and rounds to 1000, and this
        // step makes it "1M" instead of "1000k".
        if (scaled >= 1_000 && suffixIndex < Suffixes.Length - 1)
        {
            scaled /= 1_000;
            suffixIndex += 1;
        }
        return scaled.ToString("0.##", CultureInfo.InvariantCulture) + Suffixes[suffixIndex];
    }

    /// <summary>
    /// Gives the exact total if known, else the known part with "+" as a lower bound, else "-".
    /// </summary>
    internal static string Tokens(TokenUsageSummary tokens)
    {
        if (tokens.TotalTokens is { } total)
        {
            return Abbreviate(total);
        }
        if (tokens.KnownTotalTokens is { } known)
        {
            return Abbreviate(known) + "+";
        }
        return "-";
    }

    internal static string TokensLead(TokenUsageSummary tokens)
    {
        if (tokens.TotalTokens is { } total)
        {
            return $"{total:N0} tokens.";
        }
        if (tokens.KnownTotalTokens is { } known)
        {
            return $"At least {known:N0} tokens.";
        }
        return "Token usage unavailable.";
    }

    internal static string ContextTooltip(ContextUsageSnapshot context)
    {
        var lines = new List<string>();
        // This line appears only when both values exist. Flag lines follow, and the closing detail
        // line is always added.
        if (context.RemainingTokens is { } remaining && context.UsedPercent is { } used)
        {
            lines.Add($"{remaining:N0} context left · {used:0.#}% used");
        }
        if (context.Source == LlmContextMeasurementSource.Estimated || context.Source == LlmContextMeasurementSource.Mixed)
        {
            lines.Add("Estimated");
        }
        if (context.State == ContextReadingState.Stale)
        {
            lines.Add("Stale");
        }
        if (context.State == ContextReadingState.Updating)
        {
            lines.Add("Updating");
        }

        lines.Add(
            $"Used: {Count(context.UsedTokens)}; maximum: {Count(context.MaximumTokens)}; " +
            $"available input after reserves: {Count(context.AvailableInputTokens)}; " +
            $"output reserve: {Count(context.ReservedOutputTokens)}. " +
            $"{context.Source}; observed {context.ObservedAt?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "never"}.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Missing values print as "unavailable" rather than as zero.
    /// </summary>
    private static string Count(long? value)
    {
        return value?.ToString("N0", CultureInfo.CurrentCulture) ?? "unavailable";
    }
}
