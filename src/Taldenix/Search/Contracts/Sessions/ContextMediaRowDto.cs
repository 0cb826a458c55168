/*
 * Carries one transcript row of binary media, tied to a source and an owner by Guid.
 */
using System;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record ContextMediaRowDto : TranscriptRowDto
{
    public Guid SourceId { get; init; }
    public int Index { get; init; }
    public Guid OwnerId { get; init; }
    public byte[] Data { get; init; } = Array.Empty<byte>();
}
