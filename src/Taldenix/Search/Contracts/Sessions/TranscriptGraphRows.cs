/*
 * Declares four immutable row records, each deriving from TranscriptRowDto, for history nodes,
 * fork boundaries, tool results and tool result payloads. The rows hold no object references to
 * each other, only Guid fields named after the other row types, such as PayloadId and HeadNodeId.
 */
using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Members marked required must be set in the object initializer or the code will not compile; the
/// Guid? and long? members stay null when omitted.
/// </summary>
public sealed record HistoryNodeRowDto : TranscriptRowDto
{
    public required Guid Id { get; init; }
    public Guid? ParentId { get; init; }
    public required int Position { get; init; }
    public Guid? Anchor { get; init; }
    public required int OriginKind { get; init; }
    public required Guid OriginId { get; init; }
    /// <summary>
    /// Role and Text default to an empty string, so an omitted value reads as "" rather than null,
    /// unlike Provenance and Peer.
    /// </summary>
    public string Role { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string? Provenance { get; init; }
    public string? Peer { get; init; }
    public long? ActivitySequence { get; init; }
    public Guid? BoundaryId { get; init; }
    public Guid? MessageId { get; init; }
    public Guid? ResponseId { get; init; }
    public Guid? ToolResultId { get; init; }
}

public sealed record ForkBoundaryRowDto : TranscriptRowDto
{
    public required Guid Id { get; init; }
    public required Guid ContextDeltaId { get; init; }
    public required Guid SourceContextId { get; init; }
    public string Configuration { get; init; } = string.Empty;
    /// <summary>
    /// No default is given, so every boundary must state a format version next to Configuration.
    /// </summary>
    public required int ConfigurationFormatVersion { get; init; }
    public Guid? HeadNodeId { get; init; }
}

public sealed record ToolResultRowDto : TranscriptRowDto
{
    public required Guid Id { get; init; }
    public required int OriginKind { get; init; }
    public required Guid OriginId { get; init; }
    public required Guid RunId { get; init; }
    public string InvocationId { get; init; } = string.Empty;
    public string ToolId { get; init; } = string.Empty;
    public string Feature { get; init; } = string.Empty;
    /// <summary>
    /// Disposition and OriginKind are plain ints, and nothing here limits their range.
    /// </summary>
    public required int Disposition { get; init; }
    public required Guid PayloadId { get; init; }
    public string RetryFingerprint { get; init; } = string.Empty;
}

public sealed record ToolResultPayloadRowDto : TranscriptRowDto
{
    public required Guid Id { get; init; }
    public string Payload { get; init; } = string.Empty;
    /// <summary>
    /// PlainText may be null even when Payload is set.
    /// </summary>
    public string? PlainText { get; init; }
}
