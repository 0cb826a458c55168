using System;

namespace Taldenix.Search.Contracts.Sessions;

// One preview a pending input carries, in position order.
public sealed record PendingPreviewLinkRowDto : TranscriptRowDto
{
    public Guid InputId { get; init; }
    /// <summary>
    /// Position orders the previews that share one InputId.
    /// </summary>
    public int Position { get; init; }
    public Guid PreviewId { get; init; }
}
