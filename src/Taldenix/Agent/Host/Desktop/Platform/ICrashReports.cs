namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Plugin;

/// <summary>
/// The process's own native crash artifacts. The platform enumerates its
/// report directory and summarizes an artifact; a platform with nothing to
/// report answers empty.
/// </summary>
interface ICrashReports {
    /// <summary>
    /// The report files carrying the given file-name prefix that were last
    /// written after <paramref name="sinceUtc"/>.
    /// </summary>
    IReadOnlyList<CrashReportFile> Find(string namePrefix, DateTime sinceUtc);

    /// <summary>
    /// The artifact's bytes as a text document. A platform that can produce
    /// no text answers null.
    /// </summary>
    byte[]? ReadText(string path);

    /// <summary>
    /// The artifact's content-only summary.
    /// </summary>
    CrashReportSummary Summarize(string path, byte[] text);
}
