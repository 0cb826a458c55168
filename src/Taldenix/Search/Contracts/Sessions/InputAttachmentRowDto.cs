/*
 * Immutable transcript row holding one input's attachment, identified by InputId plus Index.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record InputAttachmentRowDto : TranscriptRowDto
{
    public Guid InputId { get; init; }

    public int Index { get; init; }

    public int Kind { get; init; }

    public string FileName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, never null.
    /// </summary>
    public byte[] Data { get; init; } = System.Array.Empty<byte>();
}
