using System.Globalization;
using System.Text.RegularExpressions;
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>
/// Reads one line of dotnet and MSBuild output: a canonical "file(line,col): error CODE: text [project]"
/// diagnostic, a file another process holds, the test host's "no test matches" and the messages of a missing SDK
/// or runtime.
/// </summary>
internal static partial class DotnetOutputClassifier
{
    internal static OutputLine Classify(int step, string text)
    {
        BuildError? diagnostic = null;
        Match canonical = Canonical().Match(text);
        if (canonical.Success)
        {
            diagnostic = new BuildError(step, canonical.Groups["text"].Value.Trim(), canonical.Groups["code"].Value,
                Origin(canonical.Groups["origin"].Value, out int? line, out int? column), line, column, canonical.Groups["severity"].Value);
        }
        else if (Prerequisite(step, text) is { } missing)
        {
            diagnostic = RunDiagnostics.Missing(step, missing);
        }
        Match locked = Locked().Match(text);
        LockedFile? held = locked.Success
            ? new LockedFile(locked.Groups["path"].Value, locked.Groups["process"].Success ? locked.Groups["process"].Value : null)
            : null;
        bool noTests = text.Contains("No test matches the given testcase filter", StringComparison.Ordinal)
            || text.Contains("No test is available in", StringComparison.Ordinal);
        return new OutputLine(diagnostic, held, diagnostic?.Severity == "error", noTests);
    }

    /// <summary>The missing SDK or runtime a diagnostic tells of, if it tells of one.</summary>
    internal static MissingPrerequisite? Prerequisite(BuildError error) => Prerequisite(error.CommandIndex, error.Text)
        ?? (error.Code is "NETSDK1045" or "NETSDK1141" or "MSB4236" ? new MissingPrerequisite(".NET SDK", error.Text) : null);

    private static MissingPrerequisite? Prerequisite(int step, string text) =>
        text.Contains("A compatible .NET SDK was not found", StringComparison.Ordinal)
        || text.Contains("The current .NET SDK does not support targeting", StringComparison.Ordinal)
            ? new MissingPrerequisite(".NET SDK", text.Trim())
            : text.Contains("You must install or update .NET to run this application", StringComparison.Ordinal)
              || text.Contains("The framework 'Microsoft.", StringComparison.Ordinal) && text.Contains("was not found", StringComparison.Ordinal)
                ? new MissingPrerequisite(".NET runtime", text.Trim())
                : null;

    /// <summary>The file of a diagnostic's origin, with the line and column MSBuild put in parentheses after it.</summary>
    private static string? Origin(string origin, out int? line, out int? column)
    {
        line = null;
        column = null;
        origin = origin.Trim();
        Match position = Position().Match(origin);
        if (position.Success)
        {
            line = int.Parse(position.Groups["line"].Value, CultureInfo.InvariantCulture);
            column = position.Groups["column"].Success ? int.Parse(position.Groups["column"].Value, CultureInfo.InvariantCulture) : null;
            origin = origin[..position.Index];
        }
        // "MSBUILD" and a tool name such as "CSC" stand where no file is meant.
        return origin.Length == 0 || origin is "MSBUILD" or "CSC" or "EXEC" ? null : origin;
    }

    [GeneratedRegex(@"^\s*(?<origin>.*?)\s*:\s*(?<severity>error|warning)\s+(?<code>[A-Za-z]+\d+)\s*:\s*(?<text>.*?)(\s+\[[^\]]+\])?\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex Canonical();

    [GeneratedRegex(@"\((?<line>\d+)(,(?<column>\d+))?(,\d+,\d+)?\)$", RegexOptions.CultureInvariant)]
    private static partial Regex Position();

    [GeneratedRegex(@"The process cannot access the file '(?<path>[^']+)' because it is being used by another process(\. The file is locked by: ""(?<process>[^""]+)"")?", RegexOptions.CultureInvariant)]
    private static partial Regex Locked();
}
