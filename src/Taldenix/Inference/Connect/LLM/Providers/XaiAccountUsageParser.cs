/*
 * Turns a parsed usage payload into one account usage snapshot holding a single quota window and
 * one or two credit balances. Parse reads the root "config" object, its credit usage percent and
 * its current period, builds the quota from the period bounds, and builds the credit list from
 * cent-valued fields. The small readers share one rule through Read: an absent key yields null,
 * and a present key of the wrong JSON kind throws a FormatException naming the dotted path. A
 * missing required part also ends the parse with that exception instead of a default.
 */
using System.Globalization;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Fail-closed projection of the Grok account usage payload into an account
/// usage snapshot. An unknown <c>UsagePeriod.Type</c> or a malformed field is
/// rejected rather than guessed.
/// </summary>
internal static class XaiAccountUsageParser
{
    public static LlmAccountUsageSnapshot Parse(JsonElement root, DateTimeOffset retrievedAt)
    {
        var config = Object(root, "config", "config") ??
            throw Unrecognized("config", "is missing");
        // A missing percent counts as nothing used, but a present non-number still throws inside
        // Read.
        var usedPercent = Number(config, "creditUsagePercent",
            "config.creditUsagePercent") ?? 0;
        if (usedPercent is < 0 or > 100)
            throw Unrecognized("config.creditUsagePercent", "is out of range");
        // For example, 37.5 percent becomes 0.375 here, which gives a RemainingFraction of 0.625
        // below.
        var usedFraction = usedPercent / 100d;
        var period = Object(config, "currentPeriod", "config.currentPeriod") ??
            throw Unrecognized("config.currentPeriod", "is missing");
        // An absent type makes String return null, so it is treated like the unspecified type; any
        // other unknown string throws instead of falling back.
        var (kind, displayName) = String(period, "type", "config.currentPeriod.type") switch
        {
            "USAGE_PERIOD_TYPE_WEEKLY" => ("weekly", "Weekly limit"),
            "USAGE_PERIOD_TYPE_MONTHLY" => ("monthly", "Monthly limit"),
            "USAGE_PERIOD_TYPE_UNSPECIFIED" or null => ("period", "Usage limit"),
            _ => throw Unrecognized("config.currentPeriod.type", "is not a known period type")
        };
        var start = Time(period, "start", "config.currentPeriod.start");
        var end = Time(period, "end", "config.currentPeriod.end");
        // Equal bounds are rejected too, so WindowDuration below is always positive.
        if (end <= start) throw Unrecognized("config.currentPeriod", "ends before it starts");
        var prepaid = Cents(config, "prepaidBalance");
        var credits = new List<LlmCreditBalance>
        {
            new()
            {
                Id = "prepaid",
                DisplayName = "Prepaid credits",
                Remaining = prepaid,
                Unit = "usd",
                HasCredits = prepaid > 0
            }
        };
        // This flag is read from the root, not from config; absent or false skips the on-demand
        // balance, and a non-boolean value throws.
        if (Boolean(root, "onDemandEnabled") == true)
        {
            // Clamped at zero: a cap of 500 cents with 700 used gives -2.00, which is reported as
            // 0 with HasCredits false. A missing cap or used field counts as 0.
            var remaining = Math.Max(Cents(config, "onDemandCap") - Cents(config, "onDemandUsed"), 0);
            credits.Add(new LlmCreditBalance
            {
                Id = "on-demand",
                DisplayName = "On-demand credits",
                Remaining = remaining,
                Unit = "usd",
                HasCredits = remaining > 0
            });
        }

        return new LlmAccountUsageSnapshot
        {
            RetrievedAt = retrievedAt,
            Plan = String(root, "subscriptionTier", "subscriptionTier"),
            Quotas =
            [
                new LlmQuotaWindow
                {
                    // Produces ids such as "grok:weekly"; because the percent was range-checked,
                    // Exhausted occurs only at exactly 100 percent.
                    Id = "grok:" + kind,
                    DisplayName = displayName,
                    UsedFraction = usedFraction,
                    RemainingFraction = 1 - usedFraction,
                    WindowDuration = end - start,
                    ResetsAt = end,
                    State = usedFraction >= 1 ? LlmQuotaState.Exhausted : LlmQuotaState.Available
                }
            ],
            Credits = credits
        };
    }

    /// <summary>
    /// Reads config.key as an object whose "val" holds whole cents, so val 1250 becomes 12.50m. A
    /// missing object or a missing val gives 0, while a fractional or non-numeric val throws.
    /// </summary>
    private static decimal Cents(JsonElement config, string key)
    {
        var path = "config." + key;
        var value = Object(config, key, path);
        if (value is not { } element ||
            !element.TryGetProperty("val", out var cents))
            return 0;
        if (cents.ValueKind != JsonValueKind.Number ||
            !cents.TryGetInt64(out var whole))
            throw Unrecognized(path + ".val", "is not a whole number");
        return whole / 100m;
    }

    /// <summary>
    /// AssumeUniversal makes a timestamp without an offset read as UTC; a missing or unparsable
    /// value throws.
    /// </summary>
    private static DateTimeOffset Time(JsonElement root, string key, string path) =>
        String(root, key, path) is { } value && DateTimeOffset.TryParse(
            value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : throw Unrecognized(path, "is missing or not a timestamp");

    private static JsonElement? Object(JsonElement root, string key, string path) =>
        Read(root, key, path, JsonValueKind.Object, "an object");

    private static string? String(JsonElement root, string key, string path) =>
        Read(root, key, path, JsonValueKind.String, "a string") is { } value
            ? value.GetString()
            : null;

    private static double? Number(JsonElement root, string key, string path) =>
        Read(root, key, path, JsonValueKind.Number, "a number") is { } value
            ? value.GetDouble()
            : null;

    /// <summary>
    /// The error path is the bare key because the only caller reads from the root.
    /// </summary>
    private static bool? Boolean(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Unrecognized(key, "is not a boolean")
        };
    }

    private static JsonElement? Read(
        JsonElement root, string key, string path, JsonValueKind kind, string expected)
    {
        if (!root.TryGetProperty(key, out var value)) return null;
        if (value.ValueKind != kind)
            throw Unrecognized(path, "is not " + expected);
        return value;
    }

    /// <summary>
    /// Produces messages such as "config.currentPeriod ends before it starts".
    /// </summary>
    private static FormatException Unrecognized(string path, string problem) =>
        new(path + " " + problem);
}
