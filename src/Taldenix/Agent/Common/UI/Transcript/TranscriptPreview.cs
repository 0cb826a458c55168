/*
 * Immutable records carry transcript data: tool calls with optional progress, previews, and parts
 * that are either text or resources. The part records replace the generated value equality so that
 * Metadata and resource byte bodies are compared through TranscriptValues.Json and
 * TranscriptValues.Bytes. Their hash codes leave those two fields out, so parts that compare equal
 * still hash alike.
 */
using System;
using System.Text.Json;
using Taldenix.Agent.Common.UI.Icons;

namespace Taldenix.Agent.Common.UI.Transcript;

public sealed record TranscriptProgress(double Value, double? Total, string? Message);

public sealed record TranscriptCall(
    string CallId,
    string Label,
    string? Arguments,
    bool Running,
    bool? Success,
    TranscriptProgress? Progress);

public sealed record TranscriptPreview(
    Guid PreviewId,
    int Position,
    string Name,
    PreviewState State,
    IconSource? DocumentIcon,
    string? DocumentLabel,
    object? ImageKey);

public abstract record TranscriptPart(
    int Position,
    bool ForPerson,
    JsonElement? Metadata,
    long? OmittedBytes)
{
    /// <summary>
    /// The EqualityContract check keeps a text part from equalling a resource part that has the
    /// same base fields; both derived Equals overloads reach this through base.Equals.
    /// </summary>
    public virtual bool Equals(TranscriptPart? other) =>
        other is not null
        && EqualityContract == other.EqualityContract
        && Position == other.Position
        && ForPerson == other.ForPerson
        && OmittedBytes == other.OmittedBytes
        && TranscriptValues.Json(Metadata, other.Metadata);

    /// <summary>
    /// Metadata is left out, so the hash cannot disagree with what TranscriptValues.Json treats as
    /// equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(EqualityContract, Position, ForPerson, OmittedBytes);
}

public sealed record TranscriptTextPart(
    int Position,
    bool ForPerson,
    JsonElement? Metadata,
    long? OmittedBytes,
    string Text) : TranscriptPart(Position, ForPerson, Metadata, OmittedBytes)
{
    public bool Equals(TranscriptTextPart? other) =>
        other is not null
        && base.Equals(other)
        && Text == other.Text;

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), Text);
}

public sealed record TranscriptResourcePart(
    int Position,
    bool ForPerson,
    JsonElement? Metadata,
    long? OmittedBytes,
    string Label,
    string Uri,
    string? SuggestedName,
    string? BodyText,
    ReadOnlyMemory<byte>? BodyBytes) : TranscriptPart(Position, ForPerson, Metadata, OmittedBytes)
{
    public bool Equals(TranscriptResourcePart? other) =>
        other is not null
        && base.Equals(other)
        && Label == other.Label
        && Uri == other.Uri
        && SuggestedName == other.SuggestedName
        && BodyText == other.BodyText
        && TranscriptValues.Bytes(BodyBytes, other.BodyBytes);

    /// <summary>
    /// BodyBytes is excluded just as Metadata is; parts differing only in bytes share a hash, but
    /// Equals still tells them apart.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), Label, Uri, SuggestedName, BodyText);
}
