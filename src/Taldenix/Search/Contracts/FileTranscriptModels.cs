/*
 * Records describing a file's media transcript change, keyed by mutation id and account key, and
 * the file id and coverage it yields.
 */
namespace Taldenix.Search.Contracts;

/// <summary>
/// Offsets are in milliseconds.
/// </summary>
public sealed record TranscriptSegment(long StartMilliseconds, long EndMilliseconds, string Text);
public sealed record MediaTranscript(string MediaSha256, IReadOnlyList<TranscriptSegment> Segments);
public sealed record FileAddress(string Path, Guid? RepositoryId, Guid? WorktreeId, string? RelativePath, string? GitObjectId);
public sealed record FileTranscriptChange(Guid MutationId, FileAddress File, MediaTranscript Transcript)
{
    public string AccountKey { get; init; }
}
public sealed record FileTranscriptResult(Guid FileId, CoverageState Coverage);
