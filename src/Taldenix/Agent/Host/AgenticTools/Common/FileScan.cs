namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>What the scan of one file produced.</summary>
internal sealed record FileScan(
    string? Skipped,
    string? Sha256,
    long Matches,
    IReadOnlyList<SearchMatch> Collected)
{
    /// <summary>A file skipped for the given reason.</summary>
    public static FileScan Skip(string reason) => new(reason, null, 0, []);
}
