/*
 * Turns one JSON rate-limit event into an account usage snapshot. Each object entry under
 * "unifiedWindows" becomes a quota window through Window. A fallback window for the event's own
 * limit id is added when no entry matches it, and an "overage" window is then merged in from the
 * top-level overage fields. The windows are finally handed to AccountUsageValues.Snapshot, while a
 * root that is not a JSON object yields null.
 */
using System.Text.Json;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class ClaudeRateLimitEvent
{
    internal static LlmAccountUsageSnapshot? Parse(JsonElement root, DateTimeOffset observedAt)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var status = AccountUsageValues.String(root, "status");
        var rateLimitType = AccountUsageValues.String(root, "rateLimitType");
        // When rateLimitType is absent the id falls back to "current". The top-level status
        // belongs only to the window with this id.
        var id = rateLimitType ?? "current";
        var windows = new List<LlmQuotaWindow>();
        if (root.TryGetProperty("unifiedWindows", out var rateLimitWindows)
            && rateLimitWindows.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in rateLimitWindows.EnumerateObject())
            {
                // Only the entry whose name equals id receives the top-level status; every other
                // entry gets its state from its utilization inside Window.
                var window = Window(
                    item.Name,
                    item.Name == id ? status : null,
                    AccountUsageValues.Number(item.Value, "utilization"),
                    AccountUsageValues.Number(item.Value, "resetsAt"),
                    observedAt);

                // Window returns null for entries with no usable utilization, reset or state, so
                // those entries are dropped.
                if (window is not null)
                {
                    windows.Add(window);
                }
            }
        }

        // For example, with rateLimitType "five_hour" and no "five_hour" entry (or no
        // unifiedWindows at all), a window is built from the top-level status and resetsAt, with
        // no utilization.
        if (windows.All(quota => quota.Id != id))
        {
            var current = Window(
                id,
                status,
                null,
                AccountUsageValues.Number(root, "resetsAt"),
                observedAt);

            if (current is not null)
            {
                windows.Add(current);
            }
        }

        var overageStatus = AccountUsageValues.String(root, "overageStatus");
        var overageReset = AccountUsageValues.Number(root, "overageResetsAt");
        // The overage window is written only when overageStatus maps to a known state or
        // overageResetsAt converts to a time.
        if (ClaudeState(overageStatus) != LlmQuotaState.Unknown || AccountUsageValues.Unix(overageReset) is not null)
        {
            // Utilization from an "overage" entry in unifiedWindows is kept before that entry is
            // removed, so exactly one overage window remains. Top-level reset values take
            // precedence, and the state comes from overageStatus alone.
            var existing = windows.FirstOrDefault(quota => quota.Id == "overage");
            windows.RemoveAll(quota => quota.Id == "overage");
            windows.Add(new LlmQuotaWindow
            {
                Id = "overage",
                DisplayName = "Overage",
                State = ClaudeState(overageStatus),
                UsedFraction = existing?.UsedFraction,
                RemainingFraction = existing?.RemainingFraction,
                ResetsAt = AccountUsageValues.Unix(overageReset) ?? existing?.ResetsAt,
                Observation = new LlmAccountUsageObservation
                {
                    ObservedAt = observedAt,
                    Source = "claude-cli-rate-limit-event",
                    RawUtilization = existing?.Observation?.RawUtilization,
                    UtilizationUnit = existing?.Observation?.UtilizationUnit,
                    RawReset = overageReset?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? existing?.Observation?.RawReset,
                    ResetUnit = overageReset is null ? existing?.Observation?.ResetUnit : "unix-seconds",
                },
            });
        }

        return AccountUsageValues.Snapshot(observedAt, windows);
    }

    /// <summary>
    /// Any other value, including null, maps to Unknown.
    /// </summary>
    internal static LlmQuotaState ClaudeState(string? status) => status switch
    {
        "rejected" => LlmQuotaState.Exhausted,
        "allowed" or "allowed_warning" => LlmQuotaState.Available,
        _ => LlmQuotaState.Unknown,
    };

    private static LlmQuotaWindow? Window(
        string id,
        string? status,
        decimal? rawUtilization,
        decimal? rawReset,
        DateTimeOffset observedAt)
    {
        // Only utilization from 0 to 1 inclusive counts as used. A value of 1.5 becomes null here
        // but is still recorded as RawUtilization.
        var used = rawUtilization is >= 0m and <= 1m ? (double?)rawUtilization : null;
        var reset = AccountUsageValues.Unix(rawReset);
        // An explicit status wins. Otherwise used 1.0 gives Exhausted, 0.42 gives Available, and
        // no utilization gives Unknown.
        var state = status is not null
            ? ClaudeState(status)
            : used is not null
                ? used >= 1d ? LlmQuotaState.Exhausted : LlmQuotaState.Available
                : LlmQuotaState.Unknown;

        if (used is null && reset is null && state == LlmQuotaState.Unknown) return null;

        return new LlmQuotaWindow
        {
            Id = id,
            DisplayName = id switch
            {
                "five_hour" => "5-hour limit",
                "seven_day" => "7-day limit",
                "seven_day_opus" => "7-day Opus limit",
                "seven_day_sonnet" => "7-day Sonnet limit",
                "seven_day_overage_included" => "7-day limit (overage included)",
                "overage" => "Overage",
                "current" => "Current limit",
                _ => id.Replace('_', ' '),
            },
            UsedFraction = used,
            RemainingFraction = used is null ? null : 1 - used,
            ResetsAt = reset,
            State = state,
            Observation = new LlmAccountUsageObservation
            {
                ObservedAt = observedAt,
                Source = "claude-cli-rate-limit-event",
                RawUtilization = rawUtilization,
                UtilizationUnit = rawUtilization is null ? null : "fraction",
                RawReset = rawReset?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ResetUnit = rawReset is null ? null : "unix-seconds",
            },
        };
    }
}
