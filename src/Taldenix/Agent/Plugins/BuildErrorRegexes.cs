using System.Text.RegularExpressions;

namespace Taldenix.Agent.Plugins;

// Precompiled, Native-AOT-friendly regexes for reading build output.
internal static partial class BuildErrorRegexes {
    /// <summary>
    /// Captures the text between double quotes after " to ", which is where a copy message names
    /// its destination; the path itself may hold no double quote.
    /// </summary>
    [GeneratedRegex(@" to ""(?<path>[^""]+)""", RegexOptions.CultureInvariant)]
    public static partial Regex DestinationPathRegex();

    /// <summary>
    /// Takes path(line), path(line,column) or path(line,column,endLine,endColumn), ignoring the end
    /// span; the lazy path stops at the first "(" that starts a valid tail. For "Foo.cs(12,5)" path
    /// is Foo.cs, line 12, column 5.
    /// </summary>
    [GeneratedRegex(@"^(?<path>.+?)\((?<line>\d+)(?:,(?<column>\d+))?(?:,\d+,\d+)?\)$", RegexOptions.CultureInvariant)]
    public static partial Regex PathLineMatcherRegex();

    /// <summary>
    /// Matches the build summary line that reports how many errors occurred,
    /// e.g. <c>3 Error(s)</c>.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<count>\d+)\s+Error\(s\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex ErrorCountRegex();

    /// <summary>
    /// Detects the "The process cannot access the file 'path'" error that
    /// appears whenever a running process still holds an output binary open.
    /// </summary>
    [GeneratedRegex(@"access the file '(?<path>[^']+)'", RegexOptions.CultureInvariant)]
    public static partial Regex FileLockedRegex();

    /// <summary>
    /// Detects "locked by: "X"" in build output to identify which process
    /// triggered a file-lock error.
    /// </summary>
    [GeneratedRegex(@"locked by: ""(?<process>[^""]+)""", RegexOptions.CultureInvariant)]
    public static partial Regex LockingProcessRegex();
}
