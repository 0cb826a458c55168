/*
 * Converts a Codex usage JSON document into an LlmAccountUsageSnapshot. Parse sends the top-level
 * rate_limit and each named additional_rate_limits entry through AddLimits, which emits one quota
 * window for each primary or secondary window present. Parse then adds credit balances for
 * workspace credits and rate-limit resets. The Object, String, Boolean, Number and Decimal helpers
 * return default or null for missing keys or mismatched JSON kinds, so malformed fields become
 * unknown values instead of exceptions.
 */
using System.Globalization;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class CodexAccountUsageParser
{
    public static LlmAccountUsageSnapshot Parse(
        JsonElement root,
        DateTimeOffset retrievedAt)
    {
        List<LlmQuotaWindow> quotas = [];
        List<LlmCreditBalance> credits = [];

        // The main limit is metered as "codex". A missing rate_limit yields a default element, and
        // AddLimits then adds nothing.
        AddLimits(Object(root, "rate_limit"), "codex", quotas);
        if(root.TryGetProperty("additional_rate_limits", out JsonElement additional)
            && additional.ValueKind == JsonValueKind.Array)
        {
            foreach(JsonElement row in additional.EnumerateArray())
            {
                // metered_feature takes precedence over limit_name. Rows with neither are skipped,
                // and two rows with the same meter produce duplicate quota Ids.
                string? meter = String(row, "metered_feature")
                    ?? String(row, "limit_name");
                if(meter is not null)
                {
                    AddLimits(Object(row, "rate_limit"), meter, quotas);
                }
            }
        }

        JsonElement balance = Object(root, "credits");
        if(balance.ValueKind == JsonValueKind.Object)
        {
            // Only added when credits is a JSON object. Remaining stays null if balance is absent
            // or not numeric.
            credits.Add(new LlmCreditBalance
            {
                Id = "workspace-credits",
                DisplayName = "Workspace credits",
                Remaining = Decimal(balance, "balance"),
                HasCredits = Boolean(balance, "has_credits"),
                IsUnlimited = Boolean(balance, "unlimited"),
            });
        }

        JsonElement resets = Object(root, "rate_limit_reset_credits");
        // Negative values are dropped, as are values that are missing or not whole numbers that
        // fit a long. For example, available_count 2 gives Remaining 2 with HasCredits true, while
        // 0 gives HasCredits false.
        if(Number(resets, "available_count") is {} count && count >= 0)
        {
            credits.Add(new LlmCreditBalance
            {
                Id = "rate-limit-resets",
                DisplayName = "Rate-limit resets",
                Remaining = count,
                Unit = "resets",
                HasCredits = count > 0
            });
        }

        return new LlmAccountUsageSnapshot
        {
            RetrievedAt = retrievedAt,
            Plan = String(root, "plan_type"),
            Quotas = quotas,
            Credits = credits,
            Summary = "Direct subscription quota snapshot. Activity aggregates and reset-credit expiry are unavailable."
        };
    }

    private static void AddLimits(
        JsonElement limits,
        string meter,
        List<LlmQuotaWindow> quotas)
    {
        foreach(string side in new[] { "primary_window", "secondary_window" })
        {
            JsonElement window = Object(limits, side);
            if(window.ValueKind != JsonValueKind.Object) continue;
            decimal? used = Decimal(window, "used_percent");
            // used_percent is on a 0–100 scale: 37.5 becomes 0.375, and 120 clamps to 1.0, which
            // keeps RemainingFraction within 0 to 1.
            double? usedFraction = used is null
                ? null
                : Math.Clamp((double)used.Value / 100.0, 0.0, 1.0);
            long? duration = Number(window, "limit_window_seconds");
            long? resetAt = Number(window, "reset_at");

            // The _window suffix is stripped, so primary_window under meter codex gets Id
            // "codex:primary" and display name "codex (primary)".
            quotas.Add(new LlmQuotaWindow
            {
                Id = $"{meter}:{side.Replace("_window", "", StringComparison.Ordinal)}",
                DisplayName = $"{meter} ({side.Replace("_window", "", StringComparison.Ordinal)})",
                MeterId = meter,
                UsedFraction = usedFraction,
                RemainingFraction = usedFraction is null ? null : 1.0 - usedFraction.Value,
                WindowDuration = duration is >= 0 and <= 315_576_000
                    ? TimeSpan.FromSeconds(duration.Value)
                    : null,
                ResetsAt = resetAt is >= -62_135_596_800 and <= 253_402_300_799
                    ? DateTimeOffset.FromUnixTimeSeconds(resetAt.Value)
                    : null,
                State = Boolean(limits, "allowed") is false
                    || Boolean(limits, "limit_reached") is true
                    ? LlmQuotaState.Exhausted
                    : usedFraction is null ? LlmQuotaState.Unknown
                    : usedFraction >= 1.0 ? LlmQuotaState.Exhausted
                    : LlmQuotaState.Available
            });
        }
    }

    /// <summary>
    /// Guarding on ValueKind lets callers chain lookups on a default element, because
    /// TryGetProperty would throw on non-objects.
    /// </summary>
    private static JsonElement Object(JsonElement root, string key)
    {
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(key, out JsonElement value)
            && value.ValueKind == JsonValueKind.Object
            ? value
            : default;
    }

    private static string? String(JsonElement root, string key)
    {
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(key, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    private static bool? Boolean(JsonElement root, string key)
    {
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(key, out JsonElement value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : null;
    }

    /// <summary>
    /// Only integral values within long range succeed; 3.5 or 1e30 return null.
    /// </summary>
    private static long? Number(JsonElement root, string key)
    {
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(key, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out long result)
                ? result
                : null;
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed with invariant culture, so 12.5 and "12.50"
    /// both yield 12.5. Any other kind returns null.
    /// </summary>
    private static decimal? Decimal(JsonElement root, string key)
    {
        if(root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(key, out JsonElement value))
        {
            return null;
        }

        if(value.ValueKind == JsonValueKind.Number
            && value.TryGetDecimal(out decimal number))
        {
            return number;
        }

        return value.ValueKind == JsonValueKind.String
            && decimal.TryParse(
                value.GetString(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out number)
                ? number
                : null;
    }
}
