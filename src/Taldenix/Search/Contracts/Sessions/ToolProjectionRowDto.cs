/*
 * Carries one transcript row that links a tool result, owner and execution context to a
 * destination, with a long Sequence.
 */
using System;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record ToolProjectionRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }
    public Guid ToolResultId { get; init; }
    public Guid OwnerId { get; init; }
    public Guid ExecutionContextId { get; init; }
    public long Sequence { get; init; }
    /// <summary>
    /// These strings default to empty rather than null.
    /// </summary>
    public string Destination { get; init; } = string.Empty;
    public string Payload { get; init; } = string.Empty;
    public string RetryFingerprint { get; init; } = string.Empty;
}
