/*
 * Turns an account usage row into display values: whether to show it, a timestamp line worded by
 * state, a used fraction per quota window, a gauge, and a multi-line tooltip assembled from the
 * Remaining, Credit and Estimate helpers. All methods are static and share no state.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Taldenix.Agent.Host.Ui.Components.Inference;

/// <summary>Presentation rules for account-wide remaining allowance.</summary>
public static class AccountQuotaFormat
{
    public static bool IsVisible(InferenceAccountUsageRow row)
    {
        // The row is hidden when it is null, marked Unavailable, has no snapshot, or reports
        // neither quotas nor credits.
        return row is not null
            && row.State != AccountUsageState.Unavailable
            && row.Snapshot is { } snap
            && (snap.Quotas.Count > 0 || snap.Credits.Count > 0);
    }

    public static string ObservationText(InferenceAccountUsageRow row)
    {
        // QuotaTooltip calls this only after confirming the snapshot is present.
        string timestamp = row.Snapshot.RetrievedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        // Stale and Unavailable rows read "Last reported"; Updating and other states read "As of".
        return row.State is AccountUsageState.Stale or AccountUsageState.Unavailable
            ? $"Last reported {timestamp}"
            : $"As of {timestamp}";
    }

    public static double? UsedFraction(LlmQuotaWindow quota)
    {
        // Sources are tried in order: Exhausted forces 1, then the reported used fraction, then
        // one minus the remaining fraction, then unit counts against a positive limit. For
        // example, RemainingFraction 0.3 gives 0.7.
        double? used = quota.State == LlmQuotaState.Exhausted ? 1
            : quota.UsedFraction is { } usedFraction ? usedFraction
            : quota.RemainingFraction is { } remainingFraction ? 1 - remainingFraction
            : quota.Limit is > 0 && quota.Used is { } usedUnits ? (double)(usedUnits / quota.Limit.Value)
            : quota.Limit is > 0 && quota.Remaining is { } remainingUnits ? 1 - (double)(remainingUnits / quota.Limit.Value)
            : null;
        // NaN becomes null, and out-of-range values are clamped, so 1.2 becomes 1.
        return used is { } value && !double.IsNaN(value) ? Math.Clamp(value, 0, 1) : null;
    }

    /// <summary>
    /// LINQ Max over nullable doubles skips nulls and returns null when there are no quotas or none
    /// has a fraction.
    /// </summary>
    public static double? Gauge(LlmAccountUsageSnapshot? snapshot)
        => snapshot is null ? null : snapshot.Quotas.Select(UsedFraction).Max();

    public static string QuotaTooltip(InferenceAccountUsageRow? view)
    {
        var lines = new List<string> { view?.DisplayName ?? "Account quota" };
        if (view?.State == AccountUsageState.Stale) lines.Add("Stale");
        if (view?.State == AccountUsageState.Updating) lines.Add("Updating");
        // Without a snapshot, the tooltip stops after the name and any state line.
        if (view?.Snapshot is not { } snap) { lines.Add("Remaining quota unavailable."); return string.Join("\n", lines); }
        lines.Add(ObservationText(view));
        if (snap.Plan is { Length: > 0 } plan) lines.Add(plan);
        // Each quota line falls back to its Id when it has no display name, and appends the reset
        // time only when one is known.
        foreach (var quota in snap.Quotas)
            lines.Add($"{quota.DisplayName ?? quota.Id}: {Remaining(quota)}{Estimate(quota.IsApproximate)}{(quota.ResetsAt is { } reset ? $" · resets {reset.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}" : "")}");
        foreach (var credit in snap.Credits) lines.Add($"{credit.DisplayName ?? credit.Id}: {Credit(credit)}{Estimate(credit.IsApproximate)}");
        if (snap.Quotas.Count == 0 && snap.Credits.Count == 0) lines.Add("No remaining allowance was reported.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Absolute counts take precedence, with the unit defaulting to "units" and the percentage
    /// added when known. For example, 1500 and 0.25 give "1,500 units remaining (25%)" in en-US.
    /// </summary>
    public static string Remaining(LlmQuotaWindow quota)
        => quota.Remaining is { } remainingValue
            ? $"{remainingValue:N0} {quota.Unit ?? "units"} remaining{(quota.RemainingFraction is { } fraction ? $" ({fraction:P0})" : "")}"
            : quota.RemainingFraction is { } remaining
                ? $"{remaining:P0} remaining"
                : "Remaining unavailable";

    /// <summary>
    /// Only an explicit true for IsUnlimited shows "Unlimited". HasCredits then separates a known
    /// but unquantified balance from none.
    /// </summary>
    public static string Credit(LlmCreditBalance credit)
        => credit.IsUnlimited == true ? "Unlimited"
            : credit.Remaining is { } creditRemaining ? $"{creditRemaining:N2} {credit.Unit} remaining"
            : credit.HasCredits is { } hasCredits ? hasCredits ? "Credits available; amount unavailable" : "No credits available"
            : "Remaining unavailable";

    /// <summary>
    /// Exact values append nothing.
    /// </summary>
    public static string Estimate(bool approximate) => approximate ? " · estimated" : string.Empty;
}
