/*
 * Immutable records describe transcript entries: messages, tool-call outputs, pending prompts and
 * binary parts. Each record replaces the compiler-generated equality so that list members compare
 * element by element, JSON payloads compare by content and byte buffers compare by their bytes.
 * TranscriptValues holds the shared JSON and byte comparisons. Hash codes mix only scalar fields
 * and list counts, so records that are equal always hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Taldenix.Agent.Common.UI.Transcript;

public sealed record TranscriptOutput(string CallId, bool Failed, IReadOnlyList<TranscriptPart> Parts, JsonElement? Structured, JsonElement? Details, bool WaitingForAnswer = false, string? QuestionOutput = null)
{
    /// <summary>
    /// Parts are compared in order, and Structured and Details go through the JSON comparison
    /// rather than by reference.
    /// </summary>
    public bool Equals(TranscriptOutput? other) => other is not null && CallId == other.CallId && Failed == other.Failed && WaitingForAnswer == other.WaitingForAnswer && QuestionOutput == other.QuestionOutput && Parts.SequenceEqual(other.Parts) && TranscriptValues.Json(Structured, other.Structured) && TranscriptValues.Json(Details, other.Details);
    /// <summary>
    /// Only the Parts count is hashed, and the JSON values are left out, which keeps the hash
    /// consistent with content equality.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(CallId, Failed, WaitingForAnswer, QuestionOutput, Parts.Count);
}

public sealed record TranscriptDocumentAction(string Name, string Target, Taldenix.Agent.Common.UI.Icons.IconSource Icon);

public sealed record TranscriptMessage(string Role, string Text, Guid? Id = null, int? Sequence = null, Guid? ResponseId = null, bool CanAskAgain = false, TranscriptCall? Call = null, IReadOnlyList<TranscriptOutput>? Outputs = null, IReadOnlyList<TranscriptPreview>? Previews = null, string? ActivityTitle = null, string? ActivityText = null)
{
    /// <summary>
    /// These are values the string Role can hold, and Role is compared by ordinal string equality.
    /// </summary>
    public const string ReasoningRole = "reasoning";
    public const string CompactionRole = "compaction";
    public const string CommandRole = "command";
    public const string ApplicationRole = "application";
    public const string NoticeRole = "notice";
    public const string WorkerRole = "worker";
    public const string AnswerRole = "answer";
    /// <summary>
    /// Defaults to an empty list, so Equals and GetHashCode can use Documents without a null check.
    /// </summary>
    public IReadOnlyList<TranscriptDocumentAction> Documents { get; init; } = [];
    /// <summary>
    /// Outputs and Previews compare element by element; a null list matches only another null
    /// list.
    /// </summary>
    public bool Equals(TranscriptMessage? other) => other is not null && Role == other.Role && Text == other.Text && Id == other.Id && Sequence == other.Sequence && ResponseId == other.ResponseId && CanAskAgain == other.CanAskAgain && Equals(Call, other.Call) && ActivityTitle == other.ActivityTitle && ActivityText == other.ActivityText && (Outputs is null ? other.Outputs is null : other.Outputs is not null && Outputs.SequenceEqual(other.Outputs)) && (Previews is null ? other.Previews is null : other.Previews is not null && Previews.SequenceEqual(other.Previews)) && Documents.SequenceEqual(other.Documents);
    /// <summary>
    /// The calls are nested because HashCode.Combine takes at most eight values, and there are
    /// twelve here.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(HashCode.Combine(Role, Text, Id, Sequence, ResponseId, CanAskAgain, Call, ActivityTitle), ActivityText, Outputs?.Count, Previews?.Count, Documents.Count);
}

public sealed record TranscriptWaiting(Guid PromptId, string Text, IReadOnlyList<TranscriptPreview> Previews)
{
    /// <summary>
    /// Previews compare in order, so the same previews in a different order are not equal.
    /// </summary>
    public bool Equals(TranscriptWaiting? other) => other is not null && PromptId == other.PromptId && Text == other.Text && Previews.SequenceEqual(other.Previews);
    public override int GetHashCode() => HashCode.Combine(PromptId, Text, Previews.Count);
}

public sealed record TranscriptBinaryPart(int Position, bool ForPerson, JsonElement? Metadata, long? OmittedBytes, string Label, string MediaType, string SuggestedName, ReadOnlyMemory<byte>? Bytes) : TranscriptPart(Position, ForPerson, Metadata, OmittedBytes), IEquatable<TranscriptBinaryPart>
{
    /// <summary>
    /// Bytes compare by their contents, not by the memory they wrap.
    /// </summary>
    public bool Equals(TranscriptBinaryPart? other) => other is not null && base.Equals(other) && Label == other.Label && MediaType == other.MediaType && SuggestedName == other.SuggestedName && TranscriptValues.Bytes(Bytes, other.Bytes);
    /// <summary>
    /// Bytes are left out of the hash, so parts that differ only in content hash the same.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), Label, MediaType, SuggestedName);
}

internal static class TranscriptValues
{
    /// <summary>
    /// Two nulls match, and one null with one value does not. Two elements of kind Null or
    /// Undefined match without a deep comparison. Any other pair must share a kind and pass
    /// DeepEquals.
    /// </summary>
    internal static bool Json(JsonElement? left, JsonElement? right) => left.HasValue == right.HasValue && (!left.HasValue || left.Value.ValueKind == right!.Value.ValueKind && (left.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined || JsonElement.DeepEquals(left.Value, right.Value)));
    /// <summary>
    /// Two null buffers match. Otherwise both must be present and hold the same bytes in the same
    /// order.
    /// </summary>
    internal static bool Bytes(ReadOnlyMemory<byte>? left, ReadOnlyMemory<byte>? right) => left.HasValue == right.HasValue && (!left.HasValue || left.Value.Span.SequenceEqual(right!.Value.Span));
}
