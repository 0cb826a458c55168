/*
 * Defines immutable records: two outcome records that report a workspace path, worktree lists and
 * an optional error or failure, two detail records used inside the repair outcome, and an update
 * request keyed by session id and expected revision.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Failure is an optional trailing parameter that defaults to null, so callers may leave it out.
/// </summary>
public sealed record SessionWorkspaceOutcome(
    string Workspace,
    IReadOnlyList<string> Worktrees,
    string? Branch,
    bool Moves,
    string? Error,
    SessionWorkspaceFailure? Failure = null);

public sealed record SessionRepairOutcome(
    string Workspace,
    IReadOnlyList<string> Recreated,
    IReadOnlyList<SessionRepairMove> Moved,
    string? RepairedFolder,
    IReadOnlyList<SessionRepairConflict> Conflicts,
    IReadOnlyList<string> OtherWorktrees,
    string? Error,
    SessionWorkspaceFailure? Failure = null);

public sealed record SessionRepairMove(string From, string To);
public sealed record SessionRepairConflict(string Repository, string StashCommit, IReadOnlyList<string> Paths);

/// <summary>
/// Each init property stays null unless set in an object initializer, so one request can carry any
/// subset of changes.
/// </summary>
public sealed record SessionUpdate(Guid SessionId, long ExpectedRevision)
{
    public string? Title { get; init; }
    public ModelSelection? Model { get; init; }
    public SessionPolicyEdit? Policy { get; init; }
    /// <summary>
    /// Being nullable, this can stay unset (null), which is distinct from an explicit false.
    /// </summary>
    public bool? AllowRuntimeBackgroundWork { get; init; }
}
