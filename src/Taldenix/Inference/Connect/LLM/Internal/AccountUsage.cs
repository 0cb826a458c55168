/*
 * Turns provider rate-limit response headers into account usage snapshots and redacts text
 * summaries. The OpenAI and Anthropic parsers walk fixed lists of quota ids and build each id's
 * header names from it. They read each id's limit, remaining and reset values through the
 * AccountUsageValues helpers and build a window with Counts. Ids with no usable value are skipped,
 * and Snapshot returns null when nothing was found. AccountUsageSanitizer runs SecretRedactor
 * first and then masks email addresses in what remains.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed record AccountUsageObservedEvent(LlmAccountUsageSnapshot Snapshot) : LlmStreamEvent;

internal static partial class AccountUsageValues
{
    /// <summary>
    /// Only the first value of a repeated header is used, and a missing header gives null.
    /// </summary>
    internal static string? Header(HttpResponseHeaders headers, string name)
        => headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// Float styles with the invariant culture accept a sign, a decimal point and an exponent, so
    /// "1e3" gives 1000, but "1,000" fails and gives null.
    /// </summary>
    internal static decimal? Decimal(string? value)
        => decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;

    /// <summary>
    /// A negative count is treated as absent rather than kept, so "-5" gives null.
    /// </summary>
    internal static decimal? Nonnegative(string? value)
        => Decimal(value) is { } result && result >= 0 ? result : null;

    /// <summary>
    /// Matching is case-insensitive, so "TRUE" gives true, while values such as "yes" give null.
    /// </summary>
    internal static bool? Boolean(string? value) => value?.ToLowerInvariant() switch
    {
        "true" or "1" => true,
        "false" or "0" => false,
        _ => null
    };

    internal static string? String(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object
           && root.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A number too large for decimal fails TryGetDecimal and gives null instead of throwing.
    /// </summary>
    internal static decimal? Number(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object
           && root.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetDecimal(out var result)
            ? result
            : null;

    internal static DateTimeOffset? Unix(string? value)
    {
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)) return null;
        // FromUnixTimeSeconds throws for seconds outside the range DateTimeOffset can hold, and
        // that case becomes null.
        try { return DateTimeOffset.FromUnixTimeSeconds(seconds); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    internal static DateTimeOffset? Unix(decimal? value)
    {
        // Values with a fractional part, such as 12.5, return null instead of being rounded to a
        // second.
        if (value is not { } number || decimal.Truncate(number) != number) return null;
        return Unix(number.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The pattern requires a full date, T, a time, an optional fraction and either Z or a numeric
    /// offset. This rejects the looser forms TryParse would otherwise accept.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}[Tt][0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]+)?(?:[Zz]|[+-][0-9]{2}:[0-9]{2})\z", RegexOptions.CultureInvariant)]
    private static partial Regex Rfc3339Shape();

    /// <summary>
    /// Both checks must pass, so a string whose month is 13 fits the shape but still gives null
    /// when parsing fails.
    /// </summary>
    internal static DateTimeOffset? Rfc3339(string? value) => value is not null
                                                              && Rfc3339Shape().IsMatch(value)
                                                              && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
        ? result
        : null;

    /// <summary>
    /// A remaining count of zero or below is Exhausted, and a missing count is Unknown.
    /// </summary>
    internal static LlmQuotaState State(decimal? remaining)
        => remaining is null ? LlmQuotaState.Unknown : remaining.Value <= 0 ? LlmQuotaState.Exhausted : LlmQuotaState.Available;

    /// <summary>
    /// A null credits list is stored as empty. The snapshot itself is null only when there are no
    /// quotas and no credits.
    /// </summary>
    internal static LlmAccountUsageSnapshot? Snapshot(DateTimeOffset observedAt, List<LlmQuotaWindow> quotas, List<LlmCreditBalance>? credits = null)
        => quotas.Count == 0 && (credits is null || credits.Count == 0) ? null : new LlmAccountUsageSnapshot { RetrievedAt = observedAt, Quotas = quotas, Credits = credits ?? [] };

    internal static LlmQuotaWindow Counts(string id, string displayName, string unit, decimal? limit, decimal? remaining, DateTimeOffset? reset, LlmAccountUsageObservation observation, bool approximate = false)
    {
        // The fraction exists only for a positive limit. A limit of 100 with 25 remaining gives
        // 0.25, and 120 remaining clamps to 1.
        var fraction = limit > 0 && remaining is not null ? Math.Clamp((double)remaining.Value / (double)limit.Value, 0, 1) : (double?)null;
        return new LlmQuotaWindow
        {
            Id = id, DisplayName = displayName, Unit = unit, Limit = limit, Remaining = remaining,
            Used = limit >= remaining && limit is not null && remaining is not null ? limit.Value - remaining.Value : null,
            RemainingFraction = fraction, UsedFraction = fraction is null ? null : 1 - fraction, ResetsAt = reset, State = State(remaining), Observation = observation, IsApproximate = approximate
        };
    }

    /// <summary>
    /// The ms alternative comes before m, so "250ms" is read as milliseconds and not as minutes
    /// followed by s.
    /// </summary>
    [GeneratedRegex(@"([0-9]+(?:\.[0-9]+)?)(ms|h|m|s)", RegexOptions.CultureInvariant)]
    private static partial Regex DurationPart();

    internal static TimeSpan? Duration(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        decimal milliseconds = 0;
        var offset = 0;
        // Parts are summed, so "1m30s" gives 60000 + 30000 = 90000 ms. A match that does not start
        // where the previous one ended means stray text sits between parts, and the whole value is
        // rejected.
        foreach (Match match in DurationPart().Matches(value))
        {
            if (match.Index != offset || Decimal(match.Groups[1].Value) is not { } number) return null;
            decimal multiplier = match.Groups[2].Value switch { "h" => 3_600_000m, "m" => 60_000m, "s" => 1000m, _ => 1m };
            decimal max = (decimal)System.TimeSpan.MaxValue.Ticks / 10_000;
            // Both the product and the sum are checked before they are computed, so the total can
            // never pass the largest TimeSpan expressed in milliseconds.
            if (number > max / multiplier || milliseconds > max - number * multiplier) return null;
            milliseconds += number * multiplier;
            offset += match.Length;
        }
        // Trailing text after the last part gives null. Each millisecond is 10000 ticks, and any
        // fraction of a tick is dropped by the cast.
        return offset == value.Length ? System.TimeSpan.FromTicks((long)(milliseconds * 10_000)) : null;
    }
}

internal static class OpenAiRateLimitHeaders
{
    internal static LlmAccountUsageSnapshot? Parse(HttpResponseHeaders headers, DateTimeOffset observedAt)
    {
        List<LlmQuotaWindow> quotas = [];
        foreach (var (id, title, unit) in new[] { ("requests", "Requests", "requests"), ("tokens", "Tokens", "tokens"), ("project-tokens", "Project tokens", "tokens") })
        {
            var limit = AccountUsageValues.Nonnegative(AccountUsageValues.Header(headers, $"x-ratelimit-limit-{id}"));
            var remaining = AccountUsageValues.Nonnegative(AccountUsageValues.Header(headers, $"x-ratelimit-remaining-{id}"));
            var raw = AccountUsageValues.Header(headers, $"x-ratelimit-reset-{id}");
            var delay = AccountUsageValues.Duration(raw);
            // The reset time is the observation time plus the delay, and it is left null when the
            // addition would pass DateTimeOffset.MaxValue.
            var reset = delay is { } value && value <= DateTimeOffset.MaxValue - observedAt ? observedAt + value : (DateTimeOffset?)null;
            if (limit is null && remaining is null && reset is null) continue;
            // RawReset and ResetUnit are recorded only when the raw header parsed as a duration.
            quotas.Add(AccountUsageValues.Counts(id, title, unit, limit, remaining, reset, new() { ObservedAt = observedAt, Source = "openai-rate-limit-headers", RawReset = delay is null ? null : raw, ResetUnit = delay is null ? null : "duration" }));
        }
        return AccountUsageValues.Snapshot(observedAt, quotas);
    }
}

internal static class AnthropicRateLimitHeaders
{
    internal static LlmAccountUsageSnapshot? Parse(HttpResponseHeaders headers, DateTimeOffset observedAt)
    {
        List<LlmQuotaWindow> quotas = [];
        foreach (var id in new[] { "requests", "tokens", "input-tokens", "output-tokens", "priority-input-tokens", "priority-output-tokens" })
        {
            // Priority ids use anthropic-priority-… header names, and all other ids use
            // anthropic-ratelimit-….
            var prefix = id.StartsWith("priority-", StringComparison.Ordinal) ? $"anthropic-{id}" : $"anthropic-ratelimit-{id}";
            var limit = AccountUsageValues.Nonnegative(AccountUsageValues.Header(headers, $"{prefix}-limit"));
            var remaining = AccountUsageValues.Nonnegative(AccountUsageValues.Header(headers, $"{prefix}-remaining"));
            var raw = AccountUsageValues.Header(headers, $"{prefix}-reset");
            var reset = AccountUsageValues.Rfc3339(raw);
            if (limit is null && remaining is null && reset is null) continue;
            // The display name swaps hyphens for spaces, so input-tokens becomes "input tokens".
            // Every id except requests is marked approximate.
            quotas.Add(AccountUsageValues.Counts(id, id.Replace('-', ' '), id == "requests" ? "requests" : "tokens", limit, remaining, reset,
                new() { ObservedAt = observedAt, Source = "anthropic-rate-limit-headers", RawReset = reset is null ? null : raw, ResetUnit = reset is null ? null : "rfc3339" },
                approximate: id != "requests"));
        }
        return AccountUsageValues.Snapshot(observedAt, quotas);
    }
}

internal static partial class AccountUsageSanitizer
{
    /// <summary>
    /// The lookbehind stops a match from starting in the middle of a longer run of address
    /// characters.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.!#$%&'*+/=?^`{|}~-])[A-Z0-9.!#$%&'*+/=?^`{|}~-]+@[A-Z0-9-]+(?:\.[A-Z0-9-]+)+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EmailAddress();

    /// <summary>
    /// Secrets are redacted first, and email addresses in the resulting text are then replaced with
    /// a fixed marker.
    /// </summary>
    public static string Sanitize(string? summary, LlmCredential? credential = null)
        => EmailAddress().Replace(SecretRedactor.Sanitize(summary, credential), "[REDACTED EMAIL]");
}
