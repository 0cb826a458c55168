using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Persisted tool result.</summary>
public sealed class ToolResultRow
{
    /// <summary>The durable tool-result identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>The origin conversation kind.</summary>
    public ConversationKind OriginKind { get; set; }

    /// <summary>The origin identifier.</summary>
    public Guid OriginId { get; set; }

    /// <summary>The run identifier.</summary>
    public Guid RunId { get; set; }

    /// <summary>Invocation identifier.</summary>
    public required string InvocationId { get; set; }

    /// <summary>Original tool identifier.</summary>
    public required string ToolId { get; set; }

    /// <summary>Implementing feature.</summary>
    public string? Feature { get; set; }

    /// <summary>Tool disposition.</summary>
    public ToolExecutionDisposition Disposition { get; set; }

    /// <summary>Immutable payload identifier.</summary>
    public Guid PayloadId { get; set; }

    /// <summary>Original publication fingerprint.</summary>
    public required string RetryFingerprint { get; set; }
}

/// <summary>Immutable tool-result payload row.</summary>
public sealed class ToolResultPayloadRow
{
    /// <summary>Immutable payload identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Canonical complete result JSON.</summary>
    public required string Payload { get; set; }

    /// <summary>Optional visual plain-text rendition.</summary>
    public string? PlainText { get; set; }
}

/// <summary>Destination-specific progressive tool projection row.</summary>
public sealed class ToolProjectionRow
{
    /// <summary>Projection identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Tool result identifier.</summary>
    public Guid ToolResultId { get; set; }

    /// <summary>Execution-context owner identifier.</summary>
    public Guid OwnerId { get; set; }

    /// <summary>Execution-context identifier.</summary>
    public Guid ExecutionContextId { get; set; }

    /// <summary>Projection sequence.</summary>
    public long Sequence { get; set; }

    /// <summary>Windowed or lossless destination.</summary>
    public required string Destination { get; set; }

    /// <summary>Canonical destination payload JSON.</summary>
    public required string Payload { get; set; }

    /// <summary>Publication fingerprint.</summary>
    public required string RetryFingerprint { get; set; }
}
