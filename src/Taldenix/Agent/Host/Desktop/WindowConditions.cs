using System.Globalization;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// What the main window looked like when an incident is handed over. <see cref="Visible"/>
/// is what the window last reported, and <see cref="VisibleSampleAge"/> says how long ago
/// that was.
/// </summary>
internal sealed record WindowConditions(
    bool? Focused,
    bool? Minimized,
    bool? Visible,
    TimeSpan? VisibleSampleAge)
{
    /// <summary>
    /// Used when nothing about the window can be read; every field prints as unknown.
    /// </summary>
    internal static WindowConditions Unknown { get; } = new(null, null, null, null);

    internal string Describe() =>
        string.Create(CultureInfo.InvariantCulture, $"window focused {Text(Focused)}, minimized {Text(Minimized)}, visible {Text(Visible)} (sampled {Text(VisibleSampleAge)} ago)");

    private static string Text(bool? value) => value switch
    {
        true => "yes",
        false => "no",
        null => "unknown",
    };

    /// <summary>
    /// Rounded to whole milliseconds, e.g. 1234.6 ms prints as 1235 ms.
    /// </summary>
    private static string Text(TimeSpan? value) =>
        value is { } span ? string.Create(CultureInfo.InvariantCulture, $"{span.TotalMilliseconds:0} ms") : "unknown";
}
