using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// A selectable row backed by an attachment the user minted for a session:
/// the grant's canonical path and its preview id, pointing into this same
/// session.
/// </summary>
public sealed record AttachmentGrantRowDto : TranscriptRowDto
{
    public required Guid SessionId { get; init; }
    public required Guid PreviewId { get; init; }
    /// <summary>
    /// Required, so callers must set it; the empty default only covers construction paths that skip
    /// required checks.
    /// </summary>
    public required string Path { get; init; } = string.Empty;
}
