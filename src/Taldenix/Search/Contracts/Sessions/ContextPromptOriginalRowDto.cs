/*
 * Carries one transcript row holding raw prompt bytes for a unit and owner, tagged with a format
 * kind and version.
 */
using System;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record ContextPromptOriginalRowDto : TranscriptRowDto
{
    public Guid UnitId { get; init; }
    public Guid OwnerId { get; init; }
    public string FormatKind { get; init; } = string.Empty;
    public int FormatVersion { get; init; }
    public byte[] Content { get; init; } = Array.Empty<byte>();
}
