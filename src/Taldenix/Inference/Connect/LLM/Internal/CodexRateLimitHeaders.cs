/*
 * Turns HTTP response headers into an account usage snapshot made of quota windows and a credit
 * balance. Parse first scans header names to find meter ids. It then reads a primary and a
 * secondary slot for each id, uses the rate-limit-reached header to mark codex windows exhausted,
 * and reads the credit headers. Both lists go to AccountUsageValues.Snapshot, and nothing is kept
 * between calls.
 */
using System.Net.Http.Headers;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class CodexRateLimitHeaders
{
    internal static LlmAccountUsageSnapshot Parse(HttpResponseHeaders headers, DateTimeOffset observedAt)
    {
        var windows = new List<LlmQuotaWindow>();
        // The id "codex" is always seeded, so its slots are read even when no matching primary
        // header exists; the ordinal set drops duplicate ids.
        var ids = new HashSet<string>(StringComparer.Ordinal) { "codex" };
        foreach (var header in headers)
        {
            var name = header.Key.ToLowerInvariant();
            // Names are lowercased before matching, so case is ignored; for example
            // "X-Codex-Primary-Used-Percent" yields the id "codex".
            if (name.StartsWith("x-", StringComparison.Ordinal) && name.EndsWith("-primary-used-percent", StringComparison.Ordinal))
                ids.Add(name[2..^"-primary-used-percent".Length]);
        }
        var reached = AccountUsageValues.Header(headers, "x-codex-rate-limit-reached-type");
        // Ordinal ordering keeps the window order stable whatever order the headers arrive in.
        foreach (var id in ids.Order(StringComparer.Ordinal))
        foreach (var slot in new[] { "primary", "secondary" })
        {
            var prefix = "x-" + id + "-" + slot;
            var utilization = AccountUsageValues.Decimal(AccountUsageValues.Header(headers, prefix + "-used-percent"));
            var minutes = AccountUsageValues.Nonnegative(AccountUsageValues.Header(headers, prefix + "-window-minutes"));
            // The guard keeps minutes times ticks-per-minute within the range of a long, so larger
            // values leave the duration null rather than overflowing; for example 300 minutes
            // gives five hours.
            TimeSpan? duration = minutes.HasValue && minutes.Value <= (decimal)TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerMinute
                ? TimeSpan.FromTicks((long)(minutes.Value * TimeSpan.TicksPerMinute))
                : null;
            var rawReset = AccountUsageValues.Header(headers, prefix + "-reset-at");
            var reset = AccountUsageValues.Unix(rawReset);
            // A slot with none of the three values adds no window.
            if (utilization is null && duration is null && reset is null) continue;
            // The percent becomes a fraction clamped to 0..1, so 85 gives 0.85 and 120 gives 1.
            double? used = utilization.HasValue ? Math.Clamp((double)utilization.Value / 100d, 0, 1) : null;
            // Hyphens become underscores, so the id "foo-bar" gives the meter "foo_bar".
            var meterId = id.Replace('-', '_');
            windows.Add(new LlmQuotaWindow
            {
                Id = meterId + ":" + slot,
                MeterId = meterId,
                DisplayName = meterId + " (" + slot + ")",
                UsedFraction = used,
                RemainingFraction = used is null ? null : 1 - used.Value,
                WindowDuration = duration,
                ResetsAt = reset,
                State = used is null ? LlmQuotaState.Unknown : used.Value >= 1 ? LlmQuotaState.Exhausted : LlmQuotaState.Available,
                Observation = new LlmAccountUsageObservation { ObservedAt = observedAt, Source = "codex-quota-headers", RawUtilization = utilization, UtilizationUnit = utilization is null ? null : "percent", RawReset = reset is null ? null : rawReset, ResetUnit = reset is null ? null : "unix-seconds" }
            });
        }
        if (reached is "rate_limit_reached" or "workspace_owner_usage_limit_reached" or "workspace_member_usage_limit_reached")
        {
            // If no codex window reports utilization, every codex window is marked exhausted;
            // otherwise only those already at full use are.
            var hasUtilization = windows.Any(static window => window is { MeterId: "codex", UsedFraction: not null });
            for (var index = 0; index < windows.Count; index++)
                if (windows[index].MeterId == "codex" && (!hasUtilization || windows[index].UsedFraction >= 1))
                    windows[index] = windows[index] with { State = LlmQuotaState.Exhausted };
        }
        var credits = new List<LlmCreditBalance>();
        var hasCredits = AccountUsageValues.Boolean(AccountUsageValues.Header(headers, "x-codex-credits-has-credits"));
        var unlimited = AccountUsageValues.Boolean(AccountUsageValues.Header(headers, "x-codex-credits-unlimited"));
        var balance = AccountUsageValues.Decimal(AccountUsageValues.Header(headers, "x-codex-credits-balance"));
        // A credits-depleted signal overrides whatever the has-credits header said.
        if (reached is "workspace_owner_credits_depleted" or "workspace_member_credits_depleted") hasCredits = false;
        // A credit entry is added only when at least one credit header parsed.
        if (hasCredits is not null || unlimited is not null || balance is not null)
            credits.Add(new LlmCreditBalance { Id = "workspace-credits", DisplayName = "Workspace credits", Remaining = balance, HasCredits = hasCredits, IsUnlimited = unlimited, Observation = new LlmAccountUsageObservation { ObservedAt = observedAt, Source = "codex-quota-headers" } });
        return AccountUsageValues.Snapshot(observedAt, windows, credits);
    }
}
