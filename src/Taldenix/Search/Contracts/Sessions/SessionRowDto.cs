/*
 * Init-only record holding one session row: identifiers, revision and sequence counters, nullable
 * links to other sessions, contexts and nodes, and several string-typed fields. As a record
 * deriving from another record, two instances compare equal only when every property, inherited
 * ones included, matches.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record SessionRowDto : TranscriptRowDto
{
    public Guid Id { get; init; }

    /// <summary>
    /// An unset string property reads as empty rather than null.
    /// </summary>
    public string AccountKey { get; init; } = string.Empty;

    public Guid ProjectId { get; init; }

    /// <summary>
    /// Kind and Status are raw integers with no enum applied here.
    /// </summary>
    public int Kind { get; init; }

    public int Status { get; init; }

    public long LifecycleRevision { get; init; }

    /// <summary>
    /// Null on these Guid links means no value is set.
    /// </summary>
    public Guid? ProjectStopOwnerId { get; init; }

    public Guid? CurrentContextId { get; init; }

    public long ContextSelectionRevision { get; init; }

    public Guid? HeadNodeId { get; init; }

    public long ActivitySequence { get; init; }

    public bool UsageHistoryInitialized { get; init; }

    public bool HasUnmeasuredUsageHistory { get; init; }

    public Guid? OriginatingSessionId { get; init; }

    public string OwnerPluginId { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, so null stays distinct from zero.
    /// </summary>
    public long? WorkerSequence { get; init; }

    public string WorkerConfiguration { get; init; } = string.Empty;

    public Guid? SourceSessionId { get; init; }

    public long Position { get; init; }

    public long Revision { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Focus { get; init; } = string.Empty;

    /// <summary>
    /// Created and Updated are plain long values, not DateTime.
    /// </summary>
    public long Created { get; init; }

    public long Updated { get; init; }

    public bool Archived { get; init; }

    public string Model { get; init; } = string.Empty;

    public int Mode { get; init; }

    public bool AllowRuntimeBackgroundWork { get; init; }

    public string Grants { get; init; } = string.Empty;

    /// <summary>
    /// Unlike Grants, an unset value here is the text of an empty array, not an empty string.
    /// </summary>
    public string ReadGrants { get; init; } = "[]";

    public int HistoryStart { get; init; }

    public long? ClearedContextSequence { get; init; }

    public string PrimaryDirectory { get; init; } = string.Empty;

    public string CreatedWorkspaces { get; init; } = string.Empty;

    public bool WorkspaceBlocked { get; init; }

    public string WorkspaceError { get; init; } = string.Empty;

    public long QueueRevision { get; init; }

    public long NextPromptSequence { get; init; }
}
