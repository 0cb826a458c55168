/*
 * Holds the submission acknowledgement record and ScopeFacts, an immutable view of projects,
 * sessions and attachment grants that answers questions about one host scope. ScopeFacts works out
 * which attached paths a session or worker may read, which file snapshot applies, and whether
 * running processes in a scope still fit a policy. Covers and IncompatibleIn go through
 * FileSnapshot, so a scope whose session or project is archived or missing covers nothing.
 */
namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using System.Collections.Immutable;

/// <summary>
/// Both ids default to null, so an acknowledgement can be built without any thread or turn
/// information.
/// </summary>
public sealed record SessionSubmissionAcknowledgement(
  string? LlmThreadId = null,
  string? LlmTurnId = null);

internal sealed record ScopeFacts(
  ImmutableList<Project> Projects,
  ImmutableDictionary<Guid, StoredSession> Sessions,
  ImmutableDictionary<ConversationOwner, ImmutableArray<AttachmentGrant>> AttachmentGrants)
{
  internal IReadOnlyList<string> AttachedReads(HostScopeTarget scope)
  {
    // Only session and worker scopes map to an owner, keyed by the scope id; any other kind yields
    // null and ends in the empty result.
    var owner = scope.Kind switch
    {
      HostScopeKind.Session => new ConversationOwner(scope.Id),
      HostScopeKind.Worker => new ConversationOwner(scope.Id),
      _ => null,
    };

    if (owner != null && AttachmentGrants.TryGetValue(owner, out var grants))
    {
      var buffer = new List<string>();
      // Duplicates are removed with ordinal comparison, so paths that differ only in letter case
      // are both kept.
      buffer.AddRange(grants.Select(grant => grant.Path).Distinct(StringComparer.Ordinal));
      return buffer.AsReadOnly();
    }
    return Array.Empty<string>();
  }

  internal FileScopeSnapshot? FileSnapshot(HostScopeTarget target)
  {
    if (target.Kind == HostScopeKind.Worker)
    {
      // Delegation: a worker resolves through its originating
      // session — archiving either retires the worker's snapshot.
      if (
        !Sessions.TryGetValue(target.Id, out var worker) ||
        worker.Archived ||
        !Sessions.TryGetValue(worker.Worker!.OriginatingSessionId, out var origin) ||
        origin.Archived ||
        LiveProject(worker.ProjectId) is null)
      {
        return null;
      }

      // The worker's stored snapshot is returned as it is, not rebuilt from the project's current
      // folders.
      return worker.Worker!.Files;
    }

    StoredSession? session = null;
    // For a scope that is neither a session nor a worker, the target id itself is used as the
    // project id.
    var projectId = target.Id;
    if (target.Kind == HostScopeKind.Session)
    {
      if (!Sessions.TryGetValue(target.Id, out session) || session.Archived)
      {
        return null;
      }

      projectId = session.ProjectId;
    }

    if (LiveProject(projectId) is not { } project)
    {
      return null;
    }

    // Without a session, the primary is the project working directory and the mode falls back to
    // the project's file permission.
    var primary = session is null ? project.WorkingDirectory : SessionManager.EffectivePrimary(session, project);
    return new FileScopeSnapshot(primary, session?.Mode ?? project.FilePermission, Array.AsReadOnly(FolderGrants.Roots(project, session, primary).ToArray()));
  }

  /// <summary>
  /// The dictionary indexer throws if the id is absent, and the id must belong to a worker session.
  /// </summary>
  internal ExecutionPolicy WorkerPolicy(Guid workerId) => Sessions[workerId].Worker!.Policy;

  private Project? LiveProject(Guid projectId)
    => Projects.FirstOrDefault(project => project.Id == projectId && !project.Archived);

  internal bool IncompatibleIn(
      ProcessCatalogSnapshot catalog,
      HostScopeTarget scope,
      ExecutionPolicy policy,
      bool buildStepsRunAtFullAccess,
      string hostInstallDrivers)
  {
    // Only processes with no recorded exit that map to this scope are checked; a single uncovered
    // one makes the scope incompatible.
    return catalog.Processes.Any(item =>
        item.Exit == null &&
        HostScopeProcessEnforcement.ScopeForProcess(item) == scope &&
        !Covers(policy, item.Policy, scope, item.Process.Owner.PluginId, buildStepsRunAtFullAccess, hostInstallDrivers));
  }

  internal bool Covers(
      ExecutionPolicy current,
      ExecutionPolicy executing,
      HostScopeTarget scope,
      string pluginId,
      bool buildStepsRunAtFullAccess,
      string hostInstallDrivers)
    => FileSnapshot(scope) != null &&
       ExecutionPolicyDerivation.Covers(current, scope.Kind, pluginId, executing, buildStepsRunAtFullAccess, hostInstallDrivers);

  internal static ExecutionPolicy ManagedScopePolicy(
      HostScopeTarget scope,
      ExecutionPolicy captured,
      FileScopeSnapshot snapshot,
      IReadOnlyList<string> readableExtras,
      IReadOnlyList<string> writableExtras,
      IReadOnlyList<string> writableInAnyMode,
      string storePluginId,
      string? sharedTemporaryStorePath,
      IReadOnlyList<string> attachedReads)
  {
    // The scope policy is derived first, and the managed store is then layered on top of that
    // result.
    var policy = ExecutionPolicyDerivation.ForScope(
        scope.Kind,
        captured,
        snapshot,
        readableExtras,
        writableExtras,
        writableInAnyMode,
        attachedReads);
    return ExecutionPolicyDerivation.WithManagedStore(
        policy,
        scope.Kind,
        storePluginId,
        sharedTemporaryStorePath);
  }
}
