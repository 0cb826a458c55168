using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>The identifiers and rows a session write reports back.</summary>
public sealed record SessionWriteResult(
    IReadOnlyList<DeltaIdDto> DeltaIds,
    IReadOnlyList<ContextStateDto> Contexts,
    IReadOnlyList<QueueSnapshotDto> Queues);
