/*
 * Parses and describes a goal tick, a pacing interval counted in whole minutes. Read trims a token
 * and classifies it as now, as a tick with its minute count, as a refused duration-shaped token,
 * or as not a tick at all, using two source-generated regexes. Describe turns a minute count, or
 * null for no pacing, into the phrase shown on the state line.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Taldenix.Goals;

/// <summary>The classification of one tick token.</summary>
internal readonly record struct GoalTickToken(
    GoalTickTokenKind Kind,
    int? Minutes);

internal static partial class GoalTick
{
    internal const int DefaultSessionMinutes = 2;
    internal const string Refusal = "A tick is a whole number of minutes or hours, at least 1m, such as 2m or 1h.";
    internal static readonly TimeSpan CheckInInterval = TimeSpan.FromMinutes(30);

    /// <summary>Classify one tick token.</summary>
    internal static GoalTickToken Read(string token)
    {
        string text = token.Trim();
        if (text == "now")
            return new GoalTickToken(GoalTickTokenKind.Now, null);

        // Only digits followed by m or h get through. The hour cap keeps amount * 60 within int,
        // since 35,791,394 * 60 = 2,147,483,640.
        if (WholeMinutesOrHours().IsMatch(text)
            && int.TryParse(text.AsSpan(0, text.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int amount)
            && amount >= 1
            && (text[^1] == 'm' || amount <= 35_791_394))
        {
            // Hours are converted to minutes, so 2h gives 120 and 90m gives 90.
            return new GoalTickToken(GoalTickTokenKind.Tick, text[^1] == 'h' ? amount * 60 : amount);
        }

        // Tokens shaped like a duration that were not accepted, such as 0m, 1.5h, -2m, 30s or a
        // count too large for int, are Refused. Any other text is NotATick.
        return new GoalTickToken(
            DurationSyntax().IsMatch(text) ? GoalTickTokenKind.Refused : GoalTickTokenKind.NotATick,
            null);
    }

    /// <summary>Describe a tick for the state line.</summary>
    internal static string Describe(int? tickMinutes) => tickMinutes switch
    {
        null => "continues as soon as idle",
        1 => "every 1 minute",
        60 => "every 1 hour",
        { } minutes when minutes % 60 == 0 => string.Create(CultureInfo.InvariantCulture, $"every {minutes / 60} hours"),
        { } minutes => string.Create(CultureInfo.InvariantCulture, $"every {minutes} minutes"),
    };

    [GeneratedRegex(@"^[0-9]+[mh]$", RegexOptions.CultureInvariant)]
    private static partial Regex WholeMinutesOrHours();

    [GeneratedRegex(@"^[+-]?[0-9]+(\.[0-9]+)?[smhd]$", RegexOptions.CultureInvariant)]
    private static partial Regex DurationSyntax();
}
