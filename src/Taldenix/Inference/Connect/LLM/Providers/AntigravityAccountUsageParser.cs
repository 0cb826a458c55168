/*
 * Turns a command-line tool's account usage output into an LlmAccountUsageSnapshot of quota
 * windows. Parse removes ANSI escapes, normalizes line endings and checks the size limit. It then
 * tries a JSON object with a "quota" map, and if that does not apply it scans the text line by
 * line with regexes for percentage or absolute-count quotas. A line that matches neither becomes
 * the label for later unlabeled quota lines, unless it looks like a heading or a reset note.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text;
using Taldenix.Inference.Connect.LLM;


namespace Taldenix.Inference.Connect.LLM.Providers;

internal static partial class AntigravityAccountUsageParser
{
    /// <summary>
    /// The limit is checked against the text after ANSI removal and trimming, not against the raw
    /// input.
    /// </summary>
    private const int MaximumSummaryCharacters = 65_536;

    public static LlmAccountUsageSnapshot Parse(string summary, DateTimeOffset retrievedAt)
    {
        var normalized = StripAnsi(summary).ReplaceLineEndings("\n").Trim();
        // Blank or oversized input throws instead of returning an empty snapshot.
        if (normalized.Length == 0 || normalized.Length > MaximumSummaryCharacters)
            throw new FormatException("Antigravity CLI account usage was empty or exceeded its safety limit.");

        // JSON wins when it parses. The line scan runs only for non-JSON text, malformed JSON, or
        // JSON without an object-valued "quota".
        if (TryParseStructured(normalized, retrievedAt, out var structured)) return structured;

        var quotas = new List<LlmQuotaWindow>();
        // The label carries over between lines, so a heading line such as "Pro model" can name the
        // bare "30% used" line below it.
        var currentLabel = (string?)null;
        var lines = normalized.Split('\n', StringSplitOptions.TrimEntries);
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (line.Length == 0) continue;

            var percentage = Percentage().Match(line);
            // For "Pro model: 30% used" the label is "Pro model", used is 0.3 and remaining is
            // 0.7. With "remaining" instead, used is 0.7 and remaining is 0.3. A value of 120%
            // used clamps to used 1 and remaining 0, which gives Exhausted.
            if (percentage.Success && double.TryParse(percentage.Groups["value"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                var label = CleanLabel(percentage.Groups["prefix"].Value);
                if (label.Length == 0) label = currentLabel ?? "Model quota";
                var remainingInput = percentage.Groups["kind"].Value.Equals("remaining", StringComparison.OrdinalIgnoreCase);
                var fraction = Math.Clamp(value / 100.0, 0, 1);
                var used = remainingInput ? Math.Clamp((100 - value) / 100.0, 0, 1) : fraction;
                var remaining = remainingInput ? fraction : Math.Clamp((100 - value) / 100.0, 0, 1);
                // The reset text comes from the tab-separated form's column first, then from a
                // "resets" phrase on the same line, then from the next line. The next line is
                // still visited later, and IsHeadingOrReset stops it from becoming a label.
                var resetText = percentage.Groups["reset"].Success ? percentage.Groups["reset"].Value : ReadReset(line);
                if (resetText == null && index + 1 < lines.Length) resetText = ReadReset(lines[index + 1]);
                quotas.Add(new LlmQuotaWindow
                {
                    Id = UniqueId(quotas, Slug(label)),
                    DisplayName = label,
                    MeterId = Slug(label),
                    UsedFraction = used,
                    RemainingFraction = Math.Clamp(remaining, 0, 1),
                    ResetsAt = ParseTimestamp(resetText),
                    State = remaining <= 0 ? LlmQuotaState.Exhausted : LlmQuotaState.Available
                });
                continue;
            }

            var absolute = AbsoluteRemaining().Match(line);
            // NumberStyles.Number accepts thousands separators, so "Flash 1,200 requests
            // remaining" gives 1200 with the id "flash:request". MeterId leaves out the unit, so a
            // count and a percentage for the same label share a meter.
            if (absolute.Success && decimal.TryParse(absolute.Groups["remaining"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var remainingCount))
            {
                var label = CleanLabel(absolute.Groups["prefix"].Value);
                if (label.Length == 0) label = currentLabel ?? "Model quota";
                // Trailing 's' is stripped so "request" and "requests" map to the same id, and "s"
                // is added back for Unit.
                var unit = absolute.Groups["unit"].Value.ToLowerInvariant().TrimEnd('s');
                quotas.Add(new LlmQuotaWindow
                {
                    Id = UniqueId(quotas, Slug(label) + ":" + unit), DisplayName = label, MeterId = Slug(label), Remaining = remainingCount, Unit = unit + "s",
                    ResetsAt = ParseTimestamp(ReadReset(line)), State = remainingCount <= 0 ? LlmQuotaState.Exhausted : LlmQuotaState.Available
                });
                continue;
            }

            // Any other line becomes the pending label, so stray prose can label the next quota
            // line.
            if (!IsHeadingOrReset(line)) currentLabel = CleanLabel(line);
        }

        // Only the text path keeps the normalized summary. The JSON path sets Plan instead.
        return new LlmAccountUsageSnapshot { RetrievedAt = retrievedAt, Summary = normalized, Quotas = quotas };
    }

    private static bool TryParseStructured(string value, DateTimeOffset retrievedAt, out LlmAccountUsageSnapshot? snapshot)
    {
        snapshot = null;
        // A line that does not start with '{' skips the JSON parse entirely.
        if (!value.StartsWith('{')) return false;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(value);
            var root = document.RootElement;
            if (!root.TryGetProperty("quota", out var quota) || quota.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
            var quotas = new List<LlmQuotaWindow>();
            foreach (var meter in quota.EnumerateObject())
            {
                // Meters that are not objects are skipped silently.
                if (meter.Value.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                // A missing or non-numeric remaining_fraction leaves both fractions null and marks
                // the state Unknown.
                var remaining = ReadDouble(meter.Value, "remaining_fraction");
                var reset = meter.Value.TryGetProperty("reset_time", out var resetProperty) && resetProperty.ValueKind == System.Text.Json.JsonValueKind.String ? ParseTimestamp(resetProperty.GetString()) : null;
                quotas.Add(new LlmQuotaWindow
                {
                    Id = meter.Name, DisplayName = meter.Name, MeterId = meter.Name,
                    UsedFraction = remaining == null ? null : Math.Clamp(1 - remaining.Value, 0, 1),
                    RemainingFraction = remaining == null ? null : Math.Clamp(remaining.Value, 0, 1),
                    ResetsAt = reset,
                    State = remaining == null ? LlmQuotaState.Unknown : remaining.Value <= 0 ? LlmQuotaState.Exhausted : LlmQuotaState.Available
                });
            }
            snapshot = new LlmAccountUsageSnapshot
            {
                RetrievedAt = retrievedAt,
                Plan = root.TryGetProperty("plan_tier", out var plan) && plan.ValueKind == System.Text.Json.JsonValueKind.String ? plan.GetString() : null,
                Quotas = quotas
            };
            return true;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }
    /// <summary>
    /// Returns null unless the property exists, is a JSON number and fits in a double.
    /// </summary>
    private static double? ReadDouble(System.Text.Json.JsonElement root, string propertyName) => root.TryGetProperty(propertyName, out var property) && property.ValueKind == System.Text.Json.JsonValueKind.Number && property.TryGetDouble(out var value) ? value : null;
    private static string? ReadReset(string line)
    {
        var match = Reset().Match(line);
        if (!match.Success) return null;
        return match.Groups["reset"].Value.Trim();
    }

    private static DateTimeOffset? ParseTimestamp(string? value)
    {
        // A timestamp without an offset is read as UTC. Null or unparseable text yields null.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out var parsed) ? parsed.ToUniversalTime() : null;
    }

    /// <summary>
    /// Treats lines mentioning quota or usage, reset phrases, and lines made only of whitespace,
    /// punctuation or other symbols (such as separator rules) as non-labels.
    /// </summary>
    private static bool IsHeadingOrReset(string line) =>
        line.Contains("quota", StringComparison.OrdinalIgnoreCase)
        || line.Contains("usage", StringComparison.OrdinalIgnoreCase)
        || Reset().IsMatch(line)
        || line.All(character => char.IsWhiteSpace(character) || char.IsPunctuation(character) || char.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.OtherSymbol);

    /// <summary>
    /// Strips separators and brackets from both ends only, so inner punctuation in a label
    /// survives.
    /// </summary>
    private static string CleanLabel(string value) => value.Trim(' ', '\t', ':', '-', '–', '—', '·', '|', '[', ']', '(', ')').Trim();

    /// <summary>
    /// When "pro" is already taken the id becomes "pro-2", then "pro-3". The suffix is always added
    /// to the original candidate. An empty candidate starts as "quota".
    /// </summary>
    private static string UniqueId(IReadOnlyList<LlmQuotaWindow> quotas, string candidate)
    {
        var id = candidate.Length == 0 ? "quota" : candidate;
        var suffix = 2;
        while (quotas.Any(quota => string.Equals(quota.Id, id, StringComparison.Ordinal))) id = candidate + "-" + suffix++;
        return id;
    }

    /// <summary>
    /// "Pro Model (High)" becomes "pro-model-high". Each run of non-alphanumerics becomes one
    /// hyphen, and leading and trailing runs produce none.
    /// </summary>
    private static string Slug(string value)
    {
        var builder = new StringBuilder(value.Length);
        var needsSeparator = false;
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                if (needsSeparator && builder.Length > 0) builder.Append('-');
                builder.Append(char.ToLowerInvariant(character));
                needsSeparator = false;
            }
            else needsSeparator = true;
        }
        return builder.ToString();
    }

    private static string StripAnsi(string value) => AnsiEscape().Replace(value, string.Empty);

    /// <summary>
    /// The first alternative matches a full tab-separated row that ends in a reset column. The
    /// second matches free text ending in "N% used" or "N% remaining".
    /// </summary>
    [GeneratedRegex(@"^(?:(?<prefix>[^\t]+)\tWeekly Limit (?<kind>remaining)\t(?<value>\d+(?:\.\d+)?)%\t(?<reset>[^\t]+)$|(?<prefix>.*?)(?<value>\d+(?:\.\d+)?)\s*%\s*(?<kind>remaining|used)\b)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Percentage();
    [GeneratedRegex(@"^(?<prefix>.*?)(?<remaining>\d[\d,]*(?:\.\d+)?)\s+(?<unit>requests?|tokens?)\s+remaining\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AbsoluteRemaining();
    /// <summary>
    /// Captures everything after "reset", "resets at" or "resets in" up to the end of the line,
    /// with an optional ':' or '='.
    /// </summary>
    [GeneratedRegex(@"\bresets?(?:\s+(?:at|in))?\s*[:=]?\s*(?<reset>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Reset();
    /// <summary>
    /// Matches two-character escapes and CSI sequences such as color codes.
    /// </summary>
    [GeneratedRegex(@"\x1B(?:[@-Z\\-_]|\[[0-?]*[ -/]*[@-~])", RegexOptions.CultureInvariant)]
    private static partial Regex AnsiEscape();
}
