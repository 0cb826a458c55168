using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Whether an executable a project expects is somewhere the host can reach, without running it.</summary>
static class Prerequisites
{
    /// <summary>Whether an executable the project runs resolves to a file the host can reach, or where it does.</summary>
    /// <remarks>A name with no directory part is looked for in each <c>PATH</c> entry, first as written and then with the operating system's executable extension added when it has none. An entry that is not fully qualified is taken relative to the working directory, and an empty entry stands for the working directory itself. A name that already has a directory part is that file's alone and is not looked for on <c>PATH</c>.</remarks>
    public static string? Resolve(string executable, string workingDirectory, string? path)
    {
        // A slash marks a directory part even on Windows, so such a name is checked as a file and
        // PATH is never searched for it.
        if (executable.Contains('/', StringComparison.Ordinal))
        {
            var candidate = Path.IsPathFullyQualified(executable) ? executable : Path.GetFullPath(executable, workingDirectory);
            return File.Exists(candidate) ? candidate : null;
        }
        if (path is null)
        {
            return null;
        }
        var suffix = PathRules.Current.ExecutableSuffix;
        // The suffix is tried only when the host has one and the name has no extension of its own;
        // on Windows, a PATH entry holding dotnet.exe resolves the name dotnet.
        var unsuffixed = suffix.Length > 0 && !Path.HasExtension(executable);
        foreach (var entry in path.Split(Path.PathSeparator))
        {
            // An empty entry, as in a PATH ending in a separator, stands for the working
            // directory, and a relative entry is resolved against that directory, not against the
            // process's current one.
            var directory = entry.Length == 0 ? workingDirectory : Path.IsPathFullyQualified(entry) ? entry : Path.GetFullPath(entry, workingDirectory);
            var candidate = Path.Combine(directory, executable);
            // The first PATH entry that holds a match wins, and within one entry the name as
            // written is tried before the suffixed one.
            if (IsExecutable(candidate))
            {
                return candidate;
            }
            // One the host would run with its executable extension added.
            if (unsuffixed && IsExecutable(candidate + suffix))
            {
                return candidate + suffix;
            }
        }
        return null;
    }

    /// <summary>Why an executable a project runs is not available.</summary>
    public static MissingPrerequisite Describe(string executable) => new(executable,
        executable.Contains('/', StringComparison.Ordinal) ? "the file does not exist" : "it is not on the host PATH");

    /// <summary>Whether a path names a file the host would run, rather than a directory.</summary>
    static bool IsExecutable(string candidate) => File.Exists(candidate) && PathRules.Current.IsExecutableFile(candidate);
}
