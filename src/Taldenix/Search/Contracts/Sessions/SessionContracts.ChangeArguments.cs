using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>Assign or reassign an Artifact holder's owning Session.</summary>
/// <param name="Id">The durable holder identifier.</param>
public sealed record OwnerChangeArguments(Guid Id, SessionChanges Decided);

/// <summary>Outcome of draining Artifact holders after Session deletion.</summary>
/// <param name="Finished">True when no owned holder remains for the request.</param>
public sealed record DeleteProgress(bool Finished);

/// <summary>Parameters for a PreviewHolder position change.</summary>
public sealed record ReorderArguments(Guid Id, int Position);

/// <summary>Result of moving a PreviewHolder within its owning Session.</summary>
/// <param name="Applied">Whether a row changed position.</param>
/// <param name="Position">The persisted position after the request.</param>
public sealed record ReorderResult(bool Applied, int Position);

/// <summary>Parameters for changing one Session's workspace state.</summary>
/// <param name="SessionId">The durable Session identifier.</param>
/// <param name="Blocked">Replacement workspace-blocked state.</param>
/// <param name="WorkspaceError">Replacement latest workspace failure text.</param>
public sealed record WorkspaceStateArguments(
    Guid SessionId,
    bool Blocked,
    string? WorkspaceError);

/// <summary>Owner identifier and persisted lifecycle facts for one Session.</summary>
/// <param name="OwnerId">The durable Session identifier.</param>
/// <param name="Status">The lifecycle enum value.</param>
/// <param name="Revision">The concurrency revision.</param>
public sealed record LifecycleDto(
    Guid OwnerId,
    int Status,
    long Revision)
{
    /// <summary>The Session that requested a project-bound workspace stop, if any.</summary>
    public Guid? ProjectStopOwnerId { get; init; }
}

/// <summary>Parameters for appending a completed history node and source message.</summary>
/// <param name="OwnerId">The owning Session identifier.</param>
/// <param name="Node">The node row to persist.</param>
/// <param name="InputId">Existing Input present in the node input set, if any.</param>
/// <param name="Message">The source chat message row to persist.</param>
public sealed record AppendTurnArguments(
    Guid OwnerId,
    HistoryNodeRowDto Node,
    Guid? InputId,
    ChatMessageRowDto Message);

/// <summary>A PreviewHolder plus persisted facts needed to rebuild one explicit snapshot.</summary>
/// <param name="HolderId">The holder identifier.</param>
/// <param name="Position">The holder position within its Session.</param>
/// <param name="PreviewId">The referenced ReferencedInformation identifier.</param>
/// <param name="Name">The reference-card filename.</param>
/// <param name="Classification">The explicit ReferenceClassification enum value.</param>
/// <param name="Status">The explicit PreviewStatus enum value.</param>
public sealed record PreviewDescriptorDto(
    Guid HolderId,
    int Position,
    Guid PreviewId,
    string Name,
    int Classification,
    int Status);
