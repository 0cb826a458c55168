using System.Text.Json.Serialization;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record ModelResponseRowDto : TranscriptRowDto
{
    public required Guid Id { get; init; }
    // 0 = SessionMessage (user utterance), 1 = ContextResponsePass (model turn)
    public required int OriginKind { get; init; }
    public required Guid OriginId { get; init; }
    public required Guid ExecutionContextId { get; init; }
    // opaque text for user turns; JSON-encoded ModelResponseBlock[] for model turns (print-ready)
    public string Execution { get; init; } = string.Empty;
    public required Guid MessageId { get; init; }
}

public sealed record ChatMessageRowDto : TranscriptRowDto
{
    public required Guid Id { get; init; }
    // CNP envelope (inflated) — the chat UI sends/renders this
    public string Message { get; init; } = string.Empty;
    public string MessageFormatKind { get; init; } = string.Empty;
    public int MessageFormatVersion { get; init; }
    // plain text projected at persist-commit, keyed to the answer fingerprint
    public string? PlainText { get; init; }
}

// --- Context deltas (see ExecutionContexts.md) ---------------------------------

// one ExecutionContextDelta: the CNP header blob the client can integrity-check
// (headline bytes, offsets, format, lengths, sha256) + the ordered applied entries.
public sealed record ContextDeltaRowDto : TranscriptRowDto
{
    public required Guid Id { get; init; }
    /// <summary>
    /// Null when the delta has no parent.
    /// </summary>
    public Guid? ParentDeltaId { get; init; }
    public required int Depth { get; init; }
    /// <summary>
    /// Being required, this must still be set in every object initializer; the empty-string default
    /// never survives construction.
    /// </summary>
    public required string FormatKind { get; init; } = string.Empty;
    public required int FormatVersion { get; init; }
    /// <summary>
    /// Header and Sha256 are arrays, so the record's generated equality compares them by reference;
    /// two rows with identical bytes in separate arrays are not equal.
    /// </summary>
    public byte[] Header { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Null when the header carries no entries offset.
    /// </summary>
    public int? EntriesOffset { get; init; }
    public required int KeptEntries { get; init; }
    public required int EntryCount { get; init; }
    public required int Length { get; init; }
    public byte[] Sha256 { get; init; } = Array.Empty<byte>();
}

// one applied entry: a node reference (Hash -> a snapshot/ item blob) or a literal
// item (Data = its inflated runakhul serialized bytes); Index = position in the
// executing layer's hash list after applying. rows are stored positionally.
public sealed record ContextDeltaEntryRowDto : TranscriptRowDto
{
    public required Guid DeltaId { get; init; }
    public required int Index { get; init; }
    /// <summary>
    /// Hash and Data are arrays too, so entry rows compare by array reference, not by byte
    /// contents.
    /// </summary>
    public byte[] Hash { get; init; } = Array.Empty<byte>();
    public byte[] Data { get; init; } = Array.Empty<byte>();
}
