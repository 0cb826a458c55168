namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// The macOS crash reports: the <c>.ips</c> files that the system's reporter writes to the user's diagnostic
/// reports folder. Their names begin with the executable's name, so a scan restricted to the host's prefix finds
/// only the host's faults. Only reports written since the given time are kept.
/// </summary>
internal sealed class MacOsCrashReports(string directory) : ICrashReports
{
    private readonly string folder = directory;

    public IReadOnlyList<CrashReportFile> Find(string namePrefix, DateTime sinceUtc)
    {
        // A missing folder means no reports rather than an error.
        if (!Directory.Exists(folder))
        {
            return [];
        }

        // Matching ignores case, so a prefix differing only in case still finds the host's
        // reports. Subfolders are not searched.
        EnumerationOptions options = new() { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = false };
        // Newest reports come first. Equal times are ordered by path in descending ordinal order,
        // so the result is stable.
        return [.. Directory.EnumerateFiles(folder, namePrefix + "*.ips", options)
            .Select(path => new CrashReportFile(path, File.GetLastWriteTimeUtc(path)))
            .Where(file => file.WrittenUtc >= sinceUtc)
            .OrderByDescending(file => file.WrittenUtc)
            .ThenByDescending(file => file.Path, StringComparer.Ordinal)];
    }

    public byte[] ReadText(string path) => File.ReadAllBytes(path);

    public Plugin.CrashReportSummary? Summarize(string path, byte[] text) => IpsReport.Summarize(path, text);
}
