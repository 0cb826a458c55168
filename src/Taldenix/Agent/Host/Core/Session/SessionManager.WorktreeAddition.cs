/*
 * Lets a session leave a stopped state and attaches a folder as a session worktree. Releasing
 * re-reads the session lifecycle and retries the save whenever a concurrent write wins. After a
 * successful release it hands the stored queue back to ObserveQueue. Adding a worktree grants the
 * folder when needed, snapshots file scope and process policy, binds git for the listed worktrees,
 * and then saves a session edit carrying the resolved folder. A failure after a grant restores the
 * session to the revision returned by that grant.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Agent.Host.Inference.Contracts;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
    : ICoreSessions,
        IAsyncDisposable,
        Taldenix.Agent.Host.Core.IChangeNotifier,
        Taldenix.Agent.Sdk.ISessionManager,
        IToolReturnSource
{
    /// <summary>
    /// When projectStopOwnerId is given, only a stop recorded with that same owner may be released;
    /// without it, any stopped session is released.
    /// </summary>
    public async Task ReleaseStoppedSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken,
        Guid? projectStopOwnerId = null)
    {
        var owner = new Taldenix.Agent.Sdk.ConversationOwner(sessionId);
        // Each pass re-reads the lifecycle, so a retry after a concurrency conflict sees the
        // newest status; a session that is no longer Stopped ends the loop without saving.
        while (true)
        {
            var lifecycle = await RequireSessionLifecycleAsync(owner, cancellationToken)
                .ConfigureAwait(false);
            if (lifecycle.Status != Taldenix.Agent.Sdk.SessionStatus.Stopped)
            {
                break;
            }

            if (projectStopOwnerId is { } stopOwner && lifecycle.ProjectStopOwnerId != stopOwner)
            {
                throw new InvalidOperationException(
                    "This Session was not stopped by this Project Session; only the person may release that stop.");
            }

            try
            {
                // Clearing ProjectStopOwnerId together with the move to Idle leaves no stale owner
                // on an idle session. A SessionStoreConcurrencyException is swallowed so the loop
                // retries against fresh state.
                await SaveSessionLifecycleAsync(
                        lifecycle with
                        {
                            Status = Taldenix.Agent.Sdk.SessionStatus.Idle,
                            ProjectStopOwnerId = null,
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
            }
            catch (SessionStoreConcurrencyException)
            {
            }
        }

        // The queue is read after the loop, whether or not a save took place, so queued work for
        // the session is observed again.
        var queue = await store.ReadQueueAsync(owner, cancellationToken).ConfigureAwait(false);
        ObserveQueue(sessionId, queue);
    }

    public async Task<SessionWorktree> AddWorktreeAsync(
        StoredSession record,
        string path,
        Project project,
        CancellationToken cancellationToken)
    {
        var owner = record.Id;
        var git =
            this.git
            ?? throw new InvalidOperationException("Workspace removal is not configured.");
        // The path is trimmed, made absolute and stripped of a trailing separator, so "repo/" and
        // " repo" resolve to the same key as "repo" in the ordinal membership checks below.
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException($"The folder {directory} does not exist.");
        }

        var target = new Taldenix.Agent.Sdk.HostScopeTarget(
            Taldenix.Agent.Sdk.HostScopeKind.Session,
            owner
        );
        // A grant is needed only when neither the session nor its project already lists the exact
        // folder under an ordinal comparison.
        var needsGrant =
            !record.Directories.Contains(directory, StringComparer.Ordinal)
            && !project.Directories.Contains(directory, StringComparer.Ordinal);
        // Without a grant, the record's current revision is passed on unchanged to the later
        // session edit.
        var revision = needsGrant
            ? await GrantAsync(record, [directory]).ConfigureAwait(false)
            : record.Revision;

        // Moves is computed from the resolved effective primary folder and the resolved directory
        // before any change takes place.
        var moves = PathContainment.IsWithin(
            ToolPaths.Real(EffectivePrimary(record, project)),
            ToolPaths.Real(directory));

        List<(SessionWorktree Worktree, GitRepositorySnapshot Snapshot)> removalSources = [];
        try
        {
            var sources = await InspectWorktreesAsync(
                git,
                record,
                project,
                directory,
                cancellationToken).ConfigureAwait(false);
            // Kept outside the try so the returned SessionWorktree can list the worktrees found by
            // the inspection.
            removalSources = sources.Item2;
            // The file scope snapshot and process policy are captured before the git binding,
            // which receives both.
            var before = await FileScopeAsync(target, cancellationToken)
                .ConfigureAwait(false);
            var beforeSnapshot = await before
                .GetSnapshotAsync(cancellationToken)
                .ConfigureAwait(false);
            var beforePolicy = await ProcessPolicyAsync(target, cancellationToken)
                .ConfigureAwait(false);

            // The binding is disposed at the end of the try block, before the catch or the return
            // runs.
            await using var opened = await BindWorkspaceRemovalGitAsync(
                target,
                git,
                beforeSnapshot,
                beforePolicy,
                directory,
                [.. removalSources.Select(member => member.Worktree.Path)],
                cancellationToken).ConfigureAwait(false);

            var realDirectory = ToolPaths.Real(directory);
            await RemoveUnclaimedWorkspaceAsync(
                new WorkspaceRemoval(realDirectory, target, opened.Git),
                [owner],
                cancellationToken).ConfigureAwait(false);
            // The edit is saved against the revision from the grant, or the record's own revision,
            // and carries the resolved directory.
            await SaveSessionEditAsync(
                    record.Id,
                    new SessionConfigurationEdit(
                        null,
                        false,
                        null,
                        null,
                        null,
                        null,
                        null,
                        false,
                        null,
                        false,
                        null,
                        null,
                        null),
                    cancellationToken,
                    revision,
                    null,
                    false,
                    true,
                    false,
                    null,
                    realDirectory,
                    false)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any failure after a grant rolls the session back to the grant's revision before the
            // exception is rethrown.
            if (needsGrant)
            {
                await RestoreAsync(record, revision).ConfigureAwait(false);
            }

            throw;
        }

        // Branch names are de-duplicated but repositories are not, so worktrees on "main", "main"
        // and "dev" give "main, dev".
        return new SessionWorktree(
            directory,
            string.Join(
                ", ",
                removalSources.Select(member => member.Worktree.Branch).Distinct(StringComparer.Ordinal)),
            string.Join(
                ", ",
                removalSources.Select(member => member.Worktree.Repository)))
        {
            Worktrees = [.. removalSources.Select(member => member.Worktree)],
            Moves = moves,
        };
    }
}
