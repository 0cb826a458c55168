namespace Taldenix.Search.Contracts;

/// <summary>
/// The daemon's record of durable memories: what another namespace may
/// retain and find again. Scanning files, reference graphs, media,
/// transcripts, and captures belong to daemon orchestration, not to
/// this external seam.
/// </summary>
public interface IMemoryRecords
{
    /// <summary>
    /// Saves one durable memory under the requesting namespace.
    /// </summary>
    Task<StorageReply<MemoryWriteResult>> SaveAsync(
        MemorySave save,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates one namespace's memory. Only the base and metadata named
    /// by the request change.
    /// </summary>
    Task<StorageReply<MemoryWriteResult>> UpdateAsync(
        MemoryUpdate update,
        CancellationToken cancellationToken = default);
}
