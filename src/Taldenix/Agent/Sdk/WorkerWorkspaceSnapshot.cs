/*
 * Record of one worker's workspace: its paths, repository, source ref, base commit, branch, and
 * acquisition and cleanup states.
 */
using Taldenix.Common.Git;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Record equality compares all fourteen fields by value; Preservation and Diagnostic stay null
/// unless given.
/// </summary>
public sealed record WorkerWorkspaceSnapshot(
    Guid WorkerId,
    WorkerWorkspaceStrategy Strategy,
    string IntendedPath,
    string CanonicalPath,
    string RepositoryPath,
    string RepositoryIdentity,
    string RequestedSourceRef,
    string BaseCommit,
    string BranchName,
    bool CreatedByCore,
    WorkerWorkspaceAcquisitionState Acquisition,
    WorkerWorkspaceCleanupState Cleanup,
    GitPreservationCheck? Preservation = null,
    string? Diagnostic = null);
