/*
 * Describes one preview as a transcript row: its name, media type, original length, integer
 * classification and status codes, and optional PNG bytes and file paths.
 */
using System;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record PreviewRecordRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Classification { get; init; }
    public string MediaType { get; init; } = string.Empty;
    public long OriginalLength { get; init; }
    public int Status { get; init; }
    /// <summary>
    /// Width, Height, Png, UnavailableReason and both paths are nullable, so a row may leave any of
    /// them unset.
    /// </summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
    public byte[]? Png { get; init; }
    public string? UnavailableReason { get; init; }
    public string? SourcePath { get; init; }
    public string? SnapshotPath { get; init; }
}
