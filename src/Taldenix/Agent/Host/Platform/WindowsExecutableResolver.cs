using Taldenix.Agent.Host.Infrastructure;

namespace Taldenix.Agent.Host.Platform;

/// <summary>
/// Finds an executable the way the Windows command shell would, but in the host before the launch:
/// a name with a path separator is taken against the working directory, any other is looked up
/// along the child's PATH; a name without an extension is tried with each PATHEXT extension in
/// turn, a name with one as given.
/// </summary>
internal sealed class WindowsExecutableResolver : IExecutableResolver
{
    private const string DefaultExtensions = ".COM;.EXE;.BAT;.CMD";

    public StringComparer EnvironmentComparer => StringComparer.OrdinalIgnoreCase;

    public string? Resolve(string executable, string workingDirectory, string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(executable);
        if (executable.IndexOfAny(['\\', '/', ':']) >= 0)
            return Executable(Path.GetFullPath(executable, workingDirectory));
        // Empty PATH entries are skipped and quoted ones unquoted, as the shell reads them.
        foreach (var entry in (path ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var folder = entry.Trim('"');
            if (folder.Length > 0 && Executable(Path.Combine(Path.GetFullPath(folder, workingDirectory), executable)) is { } found)
                return found;
        }
        return null;
    }

    private static string? Executable(string candidate)
    {
        if (Path.HasExtension(candidate))
            return File.Exists(candidate) ? candidate : null;
        var extensions = Environment.GetEnvironmentVariable("PATHEXT") is { Length: > 0 } listed ? listed : DefaultExtensions;
        return extensions.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(extension => candidate + extension).FirstOrDefault(File.Exists);
    }
}
