namespace Taldenix.Search.Contracts;

/// <summary>
/// The daemon's registered sources. A file-system source is a root
/// within which files outside the daemon's own storage may be kept and
/// searched; an application source is a registration whose contents
/// arrive later. The footprint the process uses on its own — its
/// binaries, configuration, and private data — is never such a source.
/// </summary>
public interface ISourceCatalog
{
    /// <summary>
    /// Lists the registered sources. An item in an unavailable source is
    /// still listed and is never silently removed.
    /// </summary>
    Task<StorageReply<SourceList>> ListAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers, removes, or changes a source by its complete current
    /// record. Replaying the same mutation identifier after a lost
    /// response reports its committed outcome; a request carrying a stale
    /// revision has not applied within StorageErrorKind.RevisionConflict.
    /// </summary>
    Task<StorageReply<SourceRevision>> SaveAsync(
        SourceChange change,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a source that holds no remaining items. This removes that
    /// source's registration only, never a file or record it contained.
    /// Replaying the same mutation identifier after a lost response
    /// reports its committed outcome.
    /// </summary>
    Task<StorageReply<MutationOutcome>> RemoveAsync(
        Guid mutationId,
        SourceRemoval removal,
        CancellationToken cancellationToken = default);
}
