/*
 * Repairs a session's workspace folder and completes a model preparation that a session edit left
 * pending. RepairWorkspaceAsync works out the folder, either from settings or from an absolute
 * path the caller gives. It then reads the declared repositories, falling back to the project's
 * working directory when none are declared. It grants access to the folder and to each
 * destination, and inspects and repairs the workspace inside a provisioning git scope. Only after
 * that scope is disposed does it update the session's workspace record. PrepareDeferredModelAsync
 * takes and clears the pending preparation under the prompt control's gate, then finishes the
 * session edit outside the gate.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Workspaces;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, Taldenix.Agent.Host.Core.IChangeNotifier,
    Taldenix.Agent.Sdk.ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Repair this session's workspace folder: missing worktrees are recreated, misplaced items are moved
    /// and conflicts that block the repair are reported.
    /// </summary>
    public async Task<SessionRepairOutcome> RepairWorkspaceAsync(
        Guid sessionId, string? path, CancellationToken cancellationToken)
    {
        var (record, project) = WorktreeSession(sessionId);
        // Read-only sessions are refused before any settings or git work happens.
        if (record.Mode == PermissionMode.ReadOnly)
            throw new UnauthorizedAccessException("A Read only session cannot repair a workspace.");
        var workspaceRepair = git ?? throw new InvalidOperationException("Workspace repair is not configured.");
        // With no path, the folder comes from the worktrees root and the session's effective
        // primary. A given path must be non-blank and fully qualified, and is normalized without a
        // trailing separator, so "/w/s/" becomes "/w/s".
        var folder = path is null
            ? WorkspaceFolder(await settings.ReadWorktreesRootAsync(cancellationToken).ConfigureAwait(false),
                EffectivePrimary(record, project))
                ?? throw new InvalidOperationException(
                    "This session works in no workspace folder. Name the workspace folder to repair.")
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(
                path.Trim() is { Length: > 0 } absolute && Path.IsPathFullyQualified(absolute)
                    ? absolute : throw new ArgumentException("Give the workspace folder's absolute path.",
                    nameof(path))));
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException($"The folder {folder} does not exist.");
        var declared = WorkspaceRepositories.Read(
            await settings.ReadWorkspaceRepositoriesAsync(project.Id, cancellationToken).ConfigureAwait(false),
            project.Directories);
        // With nothing declared, the project's working directory must itself be inside a git
        // repository. It becomes the single entry, serving as both folder and repository, with
        // HEAD as its base.
        if (declared.Count == 0)
        {
            var standalone = Path.TrimEndingDirectorySeparator(Path.GetFullPath(project.WorkingDirectory));
            if (RepositoryRoot(standalone) is null) throw new NotAGitRepositoryException(standalone);
            declared = [new WorkspaceRepository(standalone, standalone, "HEAD", null)];
        }
        // One entry that could not be read aborts the whole repair before any access is granted.
        var readFailed = declared.FirstOrDefault(entry => entry.Problem is not null);
        if (readFailed is not null)
            throw new InvalidOperationException(
                $"The workspace repository entry \"{readFailed.Entry}\" is not valid: {readFailed.Problem}.");
        var repositories = declared.Select(entry =>
            new Taldenix.Common.Workspaces.WorkspaceRepository(entry.FolderName, entry.Repository, entry.Base)).ToArray();
        // Each entry's destination inside the folder, together with the folder itself, forms the
        // same list that is granted, provisioned and recorded afterwards.
        var requestedFolders = declared.Select(entry => DestinationFor(entry, folder)).ToArray();
        var scope = new HostScopeTarget(HostScopeKind.Session, record.Id);
        // The generation returned here is what UpdateWorkspaceAsync records once the repair is
        // done.
        var grantGeneration = await GrantAsync(record, [folder, .. requestedFolders]).ConfigureAwait(false);
        Taldenix.Common.Workspaces.WorkspaceRepairResult result;
        await using (var provisioningGit = await ProvisioningGitAsync(scope, workspaceRepair, folder,
            [folder, .. requestedFolders], [.. repositories.Select(repository => repository.SourceRepository)], false,
            cancellationToken).ConfigureAwait(false))
        {
            var repair = await provisioningGit.Git.InspectWorkspaceAsync(scope, folder, repositories,
                cancellationToken).ConfigureAwait(false);
            // The branch the repair holds is the first repository branch that yields a short name.
            // Failing that, the folder's name is used, so "/w/feature-x" gives "feature-x".
            var heldBranch = repair.Repositories.Select(status => ShortBranch(status.BranchRef)).OfType<string>()
                .FirstOrDefault() ?? Path.GetFileName(folder);
            result = await provisioningGit.Git.RepairWorkspaceAsync(scope, new WorkspaceRepairRequest(
                    folder, heldBranch, repositories),
                new Taldenix.Common.Workspaces.WorkspaceActor(record.Id.ToString(),
                    "workspace repair"), cancellationToken).ConfigureAwait(false);
        }
        // This runs after the provisioning scope has been disposed and records the folder list
        // against the grant taken before the repair.
        await UpdateWorkspaceAsync(record, grantGeneration, [folder, .. requestedFolders], primary: null,
            provisioning: false, prompt: null).ConfigureAwait(false);
        // The outcome reports recreated worktrees by path only, and conflicts by source
        // repository, stash commit and conflicted paths.
        return new SessionRepairOutcome(result.Folder, [.. result.Recreated.Select(worktree => worktree.Worktree.Path)],
            [.. result.Moved.Select(item => new SessionRepairMove(item.From, item.To))], result.RepairedFolder,
            [.. result.Conflicts.Select(conflict => new SessionRepairConflict(conflict.Repository.SourceRepository,
                conflict.StashCommit, conflict.ConflictedPaths))],
            result.OtherWorktrees, null);
    }

    /// <summary>
    /// Runs the model preparation left pending on the prompt control; a failure is logged and reported
    /// on the open session.
    /// </summary>
    private async Task PrepareDeferredModelAsync(PromptControl control, Guid sessionId)
    {
        // When no command can begin, the preparation is skipped without any log or report.
        using var activity = TryBeginCommand(false, false);
        if (activity is null) return;
        try
        {
            await control.Gate.WaitAsync().ConfigureAwait(false);
            (StoredSession Record, ManagedView<SessionSnapshot> Snapshot)? pending;
            try
            {
                // The pending value is read and cleared while the gate is held, so only one caller
                // takes a given preparation.
                pending = control.PendingModelPreparation;
                if (pending is null) return;
                control.PendingModelPreparation = null;
            }
            finally
            {
                // The gate is released before the edit is finished, so FinishSessionEditAsync runs
                // without holding the prompt control.
                ReleasePromptControl(control, null);
            }
            await FinishSessionEditAsync(pending.Value.Record, pending.Value.Snapshot, true, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // This catches failures from waiting on the gate as well as from finishing the edit.
            // The report reaches the session only if it is still open.
            Log.Warning("Session {SessionId} deferred model preparation failed ({Shape})", sessionId,
                ExceptionLogText.Shape(exception));
            OpenSession(sessionId)?.ReportFailure(
                $"The model change could not be prepared. Preparing it failed {ExceptionLogText.Cause(exception)}");
        }
    }
}
