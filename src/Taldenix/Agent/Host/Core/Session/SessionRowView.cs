using System;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Nullable common conversation bookkeeping used by protocol Row views.</summary>
public sealed record SessionRowView(
    Guid Id,
    Guid ProjectId,
    string Title,
    bool IsOpen,
    SessionSnapshot? Snapshot,
    SessionAttention Attention)
{
    /// <summary>Source that a plain local fork clones from.</summary>
    public Guid? SourceSessionId { get; init; }

    /// <summary>Tree parent surfaced to the Row plugin.</summary>
    public Guid? ParentId { get; init; }
}
