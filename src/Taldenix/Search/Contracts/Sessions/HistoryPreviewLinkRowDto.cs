using System;

namespace Taldenix.Search.Contracts.Sessions;

// One preview a history node carries, in position order.
public sealed record HistoryPreviewLinkRowDto : TranscriptRowDto
{
    public Guid NodeId { get; init; }
    /// <summary>
    /// Position orders the previews that share one NodeId.
    /// </summary>
    public int Position { get; init; }
    public Guid PreviewId { get; init; }
}
