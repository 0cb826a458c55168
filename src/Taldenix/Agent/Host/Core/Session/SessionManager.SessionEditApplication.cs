/*
 * Applies configuration edits to a session by validating them on the caller's thread, then running
 * the preparation and application steps as a queued job whose completion source the caller awaits.
 * SelectWorktreeAsync checks a requested folder and inspects the git worktrees it holds. If the
 * folder already is the effective primary directory, it is only saved as the primary; otherwise it
 * goes to the workspace update with grants limited to owned paths. SettleCancelledAcquisitionAsync
 * disposes a cancelled workspace acquisition, settles the worker it was made for, and logs rather
 * than throws any failure.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Common.Git;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Argument checks run before anything is queued, so bad input fails at the caller. The queued
    /// job reads requiredRuntime.Session when it runs, not when it is enqueued.
    /// </summary>
    internal async Task<SessionUpdateResult> ApplySessionEditAsync(Guid sessionId, NativeSession requiredRuntime, long? expectedRevision, bool onlyUnnamed, SessionConfigurationEdit edit, bool initializeModel, ModelSelection unusable, string removedWorkspace, bool guardGrants, bool prepareIdle, CancellationToken cancellationToken = default)
    {
        using var commandLease = BeginCommand();
        if (sessionId == Guid.Empty)
            throw new ArgumentException("A session identity cannot be empty.", nameof(sessionId));

        if (edit.Title is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(edit.Title, "edit.Title");

        if (edit.Mode is { } requestedMode && !Enum.IsDefined(requestedMode))
            throw new ArgumentOutOfRangeException(nameof(edit));

        // Trimming the title and copying the grant lists into immutable arrays fixes their values
        // before the queued lambda captures edit; for example, a title of "  Plan " becomes
        // "Plan". Each grant entry must then be non-blank.
        edit = edit with { Title = edit.Title?.Trim(), Grants = edit.Grants?.ToImmutableArray(), ReadGrants = edit.ReadGrants?.ToImmutableArray() };

        if (edit.Grants is not null)
            foreach (var grant in edit.Grants) ArgumentException.ThrowIfNullOrWhiteSpace(grant, "grant");
        if (edit.ReadGrants is not null)
            foreach (var grant in edit.ReadGrants) ArgumentException.ThrowIfNullOrWhiteSpace(grant, "read");

        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the queue's thread when the job completes. If the job is cancelled, the callback faults
        // this source with an OperationCanceledException that carries the reason.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        SessionSnapshot? result = null;
        SessionSnapshotView? view = null;
        var modelChanged = false;
        var primaryMoved = false;
        Action? notify = null;
        Enqueue(async () =>
        {
            var before = requiredRuntime.Session;
            edit = await PrepareSessionEditAsync(before, onlyUnnamed, edit, initializeModel, unusable, removedWorkspace, cancellationToken).ConfigureAwait(false);
            (result, modelChanged) = await ApplySessionEditNowAsync(sessionId, requiredRuntime, expectedRevision, onlyUnnamed, edit, guardGrants, DiscardedRunConversation.Never, cancellationToken).ConfigureAwait(false);
            // The view is read under roster.Gate so it is taken consistently with roster changes
            // made under the same lock.
            lock (roster.Gate) view = observations.SessionView(sessionId);
        }, reason => completion.TrySetException(new OperationCanceledException($"Session job was cancelled: {reason}")), completion);

        // Awaiting the completion source passes any failure or cancellation of the queued job on
        // to the caller.
        await completion.Task.ConfigureAwait(false);
        notify?.Invoke();
        if (primaryMoved)
        {
            if (prepareIdle) await FollowPrimaryAsync(sessionId).ConfigureAwait(false);
            else FollowPrimaryAsync(sessionId);
        }

        if (prepareIdle)
        {
            // A failure while finishing the edit is held until the managed notifications have been
            // prepared and invoked. It is then rethrown with its original stack trace, so
            // listeners are still told of the applied edit.
            Exception? idleFailure = null;
            try
            {
                await FinishSessionEditAsync(result, view, modelChanged, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                idleFailure = exception;
            }
            var notifications = await PrepareManagedNotificationsAsync().ConfigureAwait(false);
            notifications();
            if (idleFailure is not null) ExceptionDispatchInfo.Capture(idleFailure).Throw();
        }

        return new(view.Current, view.Current.ModelTransition, view.Current.PolicyTransition);
    }

    public async Task<SessionWorktree> SelectWorktreeAsync(Guid sessionId, string path, CancellationToken cancellationToken = default)
    {
        using var _ = BeginCommand();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // IsPathFullyQualified rejects relative input such as "repo/wt", so GetFullPath below
        // never resolves against the process's current directory.
        if (!Path.IsPathFullyQualified(path.Trim()))
            throw new ArgumentException("Give the worktree's absolute path.", nameof(path));

        var git = this.git ?? throw new InvalidOperationException("Worktree selection is not configured.");
        var (running, project) = WorktreeSession(sessionId);
        if (running.Mode == PermissionMode.ReadOnly)
            throw new UnauthorizedAccessException("A Read only session cannot select a worktree.");
        // Trailing separators are trimmed so that "/a/b/" and "/a/b" name the same folder in later
        // comparisons.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"The folder {folder} does not exist. Nothing was created.");
        var (generic, members) = await InspectWorktreesAsync(git, running, project, folder, cancellationToken).ConfigureAwait(false);
        var inspected = members.Select(static item => item.Member).ToList();
        // When generic, the first inspected member is the result. Otherwise a combined entry lists
        // the distinct branches and every repository, comma-separated; for example, members on
        // main, dev and main give "main, dev".
        var chosen = generic
            ? inspected[0]
            : new SessionWorktree(folder, string.Join(", ", inspected.Select(member => member.Branch).Distinct(StringComparer.Ordinal)), string.Join(", ", inspected.Select(member => member.Repository)))
                { Worktrees = inspected };

        // Real paths are compared, so a linked path to the current primary counts as the same
        // folder. In that case only the primary is saved, guarded by the session's current
        // revision, and the result reports Moves as false.
        if (ToolPaths.Real(EffectivePrimary(running, project)) == ToolPaths.Real(folder))
        {
            await SaveSessionEditAsync(sessionId, new SessionConfigurationEdit(HasPrimary: true, Primary: folder), cancellationToken, expectedRevision: running.Revision).ConfigureAwait(false);
            return chosen with { Moves = false };
        }

        // The folder and each member worktree path are candidate grants. Only those that
        // IsOwnedPath accepts for the project are passed to the workspace update.
        var directories = new List<string> { folder };
        directories.AddRange(generic ? [] : chosen.Worktrees!.Select(static member => member.Path));
        var grants = directories.ToArray();
        var covered = generic
            ? $"The git worktree {folder} on branch {chosen.Branch} is now your working directory."
            : $"The workspace {folder} is now your working directory. It holds these git worktrees: {string.Join(", ", chosen.Worktrees!.Select(member => $"{member.Path} on branch {member.Branch}"))}.";
        await UpdateWorkspaceAsync(running, running.Revision, [.. grants.Where(candidate => IsOwnedPath(project, candidate))], folder, false, $"{covered} Continue the task there.", null, folder).ConfigureAwait(false);
        return chosen;
    }

    // Releases a cancelled workspace acquisition and settles the worker it was made for.
    private async Task SettleCancelledAcquisitionAsync(Guid workerId, OwnedWorkspaceAcquisition acquisition)
    {
        // Any exception from these steps is logged with the worker id and not rethrown.
        try
        {
            await acquisition.Operation.DisposeAsync().ConfigureAwait(false);
            var session = await CompleteCancelledAcquisitionAsync(workerId).ConfigureAwait(false);
            // The worker notification is prepared from the completed session before the
            // acquisition is forgotten. It is invoked only after the worker has been settled.
            var notify = session is null ? null : PrepareWorkerNotification(session);
            ForgetWorkspaceAcquisition(workerId, acquisition, true);
            await ForWorkerAsync(workerId, CancellationToken.None).ConfigureAwait(false);
            // Only workers whose outcome is delivered as a prompt wake their originating session's
            // prompt pump, and never while the host is shutting down.
            if (session?.Worker.OutcomeDelivery == WorkerOutcomeDelivery.Prompt && !lifetime.ShuttingDown)
            {
                var originatingSessionId = acquisition.Worker.Worker.OriginatingSessionId;
                await WakePromptPumpAsync(originatingSessionId, PromptControlFor(originatingSessionId)).ConfigureAwait(false);
            }
            notify?.Invoke();
            Raise(null, null);
        }
        catch (Exception exception)
        {
            Log.Error("Worker {WorkerId} acquisition cancellation did not settle ({ErrorDetails})", workerId, LiveDiagnostics.ExceptionText(exception));
        }
    }
}
