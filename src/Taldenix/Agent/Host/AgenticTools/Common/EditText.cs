/*
 * Formats edit results as short text: the before and after hashes, with a missing before-hash
 * shown as a new file, and a line count.
 */
using System.Globalization;

namespace Taldenix.Agent.Host.AgenticTools.Common;

internal static class EditText
{
    public static string Hashes(EditOutcome outcome) =>
        $"sha256 before {outcome.BeforeHash ?? "none, the file is new"}; after {outcome.AfterHash}.";

    /// <summary>
    /// Counts the pieces split on '\n', so "a\nb" gives 2. Empty content is handled first, since
    /// splitting it would give 1.
    /// </summary>
    public static string Lines(string content) =>
        content.Length == 0
            ? "0 lines"
            : $"{content.Split('\n').Length.ToString(CultureInfo.InvariantCulture)} lines";
}
