/*
 * Immutable transcript row describing one delivered input: its owner, sequence, text, origin,
 * attempts and discarded flag, plus optional omitted-attachment data labelled with a format kind
 * and version.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record InputDeliveryRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }

    public int Kind { get; init; }

    /// <summary>
    /// Nullable, unlike Sequence, so a row may carry no activity sequence.
    /// </summary>
    public long? ActivitySequence { get; init; }

    public Guid OwnerId { get; init; }

    public long Sequence { get; init; }

    public string Text { get; init; } = string.Empty;

    public string Origin { get; init; } = string.Empty;

    public string? OmittedAttachments { get; init; }

    public string? OmittedAttachmentsFormatKind { get; init; }

    public int? OmittedAttachmentsFormatVersion { get; init; }

    /// <summary>
    /// Held as one string, empty rather than null by default.
    /// </summary>
    public string Attempts { get; init; } = string.Empty;

    public bool Discarded { get; init; }

    public string? Diagnostic { get; init; }

    public string? Provenance { get; init; }
}
