namespace Taldenix.PostgreSQL.Inline;

/// <summary>
/// A cluster change that started but did not finish. The record is published before a
/// generation directory is created, so a crash can leave progress behind but never
/// unexplained directories.
/// </summary>
/// <param name="Kind">The change being made.</param>
/// <param name="StoreId">The store's identity, so a stray record cannot cross stores.</param>
/// <param name="Source">The committed generation being replaced, or null for a first initialization.</param>
/// <param name="Candidate">The generation being created or converted.</param>
/// <param name="TargetMajor">The major version the change ends at.</param>
/// <remarks>
/// <c>Candidate</c> names the directory an initialization creates and an upgrade
/// converts, and <c>Source</c> names the directory still holding the committed data.
/// <see cref="ClusterTransaction"/> recovers from these names: when the current
/// generation is <c>Candidate</c>, <c>Source</c> is stale and waiting for cleanup;
/// otherwise the candidate is unfinished and <c>Source</c>, when present, is committed.
/// </remarks>
internal sealed record ClusterOperation(
    ClusterOperationKind Kind,
    Guid StoreId,
    Guid? Source,
    Guid Candidate,
    int TargetMajor);
