using System.Runtime.Versioning;
using System.Text;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Finds an executable the way execvp would, but in the host before the launch: a name with a
/// slash is taken against the working directory, any other is looked up along the child's PATH,
/// and a candidate counts only when it is a file the effective user may execute.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed class PosixExecutableResolver(PosixConstants constants) : IExecutableResolver
{
    private const int ExecuteAccess = 1;

    public StringComparer EnvironmentComparer => StringComparer.Ordinal;

    public string? Resolve(string executable, string workingDirectory, string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(executable);
        if (executable.Contains('/'))
            return Executable(Path.GetFullPath(executable, workingDirectory));
        // An empty PATH entry is the working directory, as the shell treats it.
        foreach (var entry in (path ?? string.Empty).Split(Path.PathSeparator))
        {
            var folder = entry.Length == 0 ? workingDirectory : Path.GetFullPath(entry, workingDirectory);
            if (Executable(Path.Combine(folder, executable)) is { } found)
                return found;
        }
        return null;
    }

    private string? Executable(string candidate) =>
        File.Exists(candidate) && PosixInterop.AccessAt(constants.CurrentDirectory,
            Encoding.UTF8.GetBytes(candidate + "\0"), ExecuteAccess, constants.EffectiveAccess) == 0
            ? candidate
            : null;
}
