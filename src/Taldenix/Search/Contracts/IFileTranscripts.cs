namespace Taldenix.Search.Contracts;

/// <summary>
/// The daemon's record of keeping a file's transcript against its
/// content. Files within a read limit keep theirs across edits.
/// </summary>
public interface IFileTranscripts
{
    /// <summary>
    /// Records whether a file's content keeps its transcript: a recorded
    /// file keeps that choice across edits, and a larger file is declined
    /// for every version. A request revising another has not applied
    /// within StorageErrorKind.RevisionConflict.
    /// </summary>
    Task<StorageReply<FileTranscriptResult>> SetTranscriptAsync(
        FileTranscriptChange change,
        CancellationToken cancellationToken = default);
}
