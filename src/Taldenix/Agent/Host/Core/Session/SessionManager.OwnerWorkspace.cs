/*
 * Builds the information the session host needs before it admits or resumes work for a
 * conversation owner. One path checks that a worker may proceed: the shutdown flag, the scheduling
 * gate, the stored worker, prompt ownership and revision. Another resolves an owner's working
 * directory and pairs each configured repository with a Git worktree found at or directly under
 * that directory. A third wakes a worker or restarts a session's prompt pump under its prompt
 * gate, and a fourth turns a stopped session lifecycle active again.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;
using Serilog;
using System.Text.Unicode;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, Taldenix.Agent.Sdk.ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Verifies worker ownership, run identity, and revision before the given stage is admitted.
    /// The scheduling gate is held only for the synchronous admission check; the stored worker
    /// is read afterwards and checked against the prompt owner and the expected revision.
    /// </summary>
    private async Task<StoredSession> VerifiedWorkerAsync(
        Guid workerId,
        Guid runId,
        long expectedRevision,
        string stage,
        CancellationToken cancellationToken)
    {
        // Shutdown is checked first, so a disposing manager rejects the call before taking the
        // roster gate or touching the store.
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        using (roster.Gate.EnterScope())
        {
            // While admission is held, a worker proceeds only if its slot exists and still carries
            // the same run id. When admission is not held, the slot is not consulted here.
            if (AdmissionHeld)
            {
                var slot = workers.Slot(workerId);
                if (slot is null || slot.RunId != runId)
                {
                    throw new InvalidOperationException("Session scheduling is suspended. Retry after scheduling resumes.");
                }
            }
        }
        // A missing worker record becomes a KeyNotFoundException rather than a null result.
        var stored = await store.ReadWorkerAsync(workerId, cancellationToken).ConfigureAwait(false) ?? throw new KeyNotFoundException("The worker does not exist.");
        ResolveProjectId(stored.ProjectId, stored.Worker.OriginatingSessionId);
        RequirePromptOwner(stored.Worker.OriginatingSessionId, PromptControlFor(stored.Worker.OriginatingSessionId));
        // The stored revision must match exactly. For example, an expected 7 against a stored 8
        // throws, naming the stage, so work based on stale state is not admitted.
        if (stored.Revision != expectedRevision)
        {
            throw new SessionStoreConcurrencyException($"The worker changed before {stage} admission.");
        }
        return stored;
    }

    /// <summary>
    /// Resolves an owner's working directory and the Git worktrees of its mapped repositories.
    /// </summary>
    public async Task<OwnerWorkspaceSnapshot> OwnerWorkspaceAsync(ConversationOwner owner, CancellationToken cancellationToken)
    {
        using var command = BeginCommand(false, false);
        ArgumentNullException.ThrowIfNull(owner);
        // Without Git routing the call fails before any scope or settings are read.
        var routing = git ?? throw new InvalidOperationException("Workspace reading is not configured.");
        var session = roster.Sessions.GetValueOrDefault(owner.Id);
        // Owners that are not in the roster fall back to the session scope.
        var host = session?.Kind == ConversationKind.Worker
            ? HostScopeKind.Worker
            : HostScopeKind.Session;
        var target = new HostScopeTarget(host, owner.Id);
        var scope = await FileScopeAsync(target, cancellationToken).ConfigureAwait(false);
        var snapshot = await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var workingDirectory = snapshot.WorkingDirectory ?? throw new InvalidOperationException("The conversation has no working directory.");
        var project = OwnerProject(owner);
        var repositories = WorkspaceRepositories.Read(await settings.ReadWorkspaceRepositoriesAsync(project.Id, cancellationToken).ConfigureAwait(false), project.Directories);
        // One Git read context covers the working directory plus every mapped repository that has
        // no Problem. It is disposed asynchronously when the method returns.
        await using var gitReads = await OwnerGitReadsAsync(target, routing, [workingDirectory, .. repositories.Where(entry => entry.Problem is null).Select(entry => entry.Repository)], cancellationToken).ConfigureAwait(false);

        var directoryExists = Directory.Exists(workingDirectory);
        // Inspection runs only when the directory exists, and it may still return null if the
        // directory is not a repository.
        var root = directoryExists
            ? await InspectAsync(gitReads.Reader, target, workingDirectory, cancellationToken).ConfigureAwait(false)
            : null;
        if (repositories.Count == 0)
        {
            // With no mapped repositories, the result holds at most the root repository, named
            // after its worktree folder, and the completeness flag is always true.
            IReadOnlyList<MappedRepository> rootRepositories = root is not null
                ? [new MappedRepository(Path.GetFileName(root.WorktreePath), root.WorktreePath, root.CommonDirectory, null)]
                : Array.Empty<MappedRepository>();
            return new OwnerWorkspaceSnapshot(workingDirectory, rootRepositories, true);
        }

        var worktrees = new List<GitRepositorySnapshot>();
        // The working directory counts as a worktree only when it is the worktree root itself. A
        // directory nested inside a repository falls through to the child scan.
        if (root is not null && root.WorktreePath == ToolPaths.Real(workingDirectory))
        {
            worktrees.Add(root);
        }
        else if (directoryExists)
        {
            // Only immediate children with a .git file or folder are scanned, in ordinal order, so
            // the first-match lookup below is deterministic.
            var children = Directory.GetDirectories(workingDirectory)
                .Where(child => Path.Exists(Path.Combine(child, ".git")))
                .Order(StringComparer.Ordinal);
            foreach (var child in children)
            {
                var inspected = await InspectAsync(gitReads.Reader, target, child, cancellationToken).ConfigureAwait(false);
                // A child is kept only if it is its own worktree root, not a folder inside another
                // repository.
                if (inspected is not null && inspected.WorktreePath == ToolPaths.Real(child))
                {
                    worktrees.Add(inspected);
                }
            }
        }

        var mapped = new List<MappedRepository>();
        foreach (var entry in repositories)
        {
            // Each mapped entry is matched by Git common directory. For example, a repository
            // whose common directory is /r/app/.git pairs with the first scanned worktree sharing
            // that common directory.
            var common = entry.Problem is null && Directory.Exists(entry.Repository)
                ? (await InspectAsync(gitReads.Reader, target, entry.Repository, cancellationToken).ConfigureAwait(false))?.CommonDirectory
                : null;
            var worktreePath = common is null
                ? null
                : worktrees.FirstOrDefault(candidate => candidate.CommonDirectory == common)?.WorktreePath;
            // An empty Base is stored as null.
            mapped.Add(new MappedRepository(entry.FolderName, worktreePath, common, entry.Base.Length > 0 ? entry.Base : null));
        }
        // The flag is true only when every mapped repository found a worktree. Any entry with a
        // Problem or a missing folder makes it false.
        return new OwnerWorkspaceSnapshot(workingDirectory, mapped, mapped.TrueForAll(repository => repository.WorktreePath != null));
    }

    private async Task WakeBeforeSchedulingAsync(ConversationOwner owner, CancellationToken cancellationToken)
    {
        var target = roster.Sessions.GetValueOrDefault(owner.Id);
        // Workers are woken without taking the prompt gate and without raising a change.
        if (target?.Kind == ConversationKind.Worker)
        {
            workers.Execution(owner.Id)?.Wake();
            WakeWorkerScheduler();
            return;
        }
        var control = PromptControlFor(owner.Id);
        // The prompt gate stays held across the ownership check, the queue read and the pump
        // start, and it is released in the finally block.
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsPromptOwner(owner.Id, control, out _, out _))
            {
                return;
            }
            var queue = owner.Id;
            var snapshot = await store.ReadQueueAsync(owner, cancellationToken).ConfigureAwait(false);
            ObserveQueue(queue, snapshot);
            StartPromptPump(owner.Id, control);
        }
        finally
        {
            ReleasePromptControl(control, null);
        }
        // The change is raised after the gate is released, and only when this owner held the
        // prompt and its pump was started.
        Raise(null, owner.Id);
    }

    private async Task ResumeTreeAsync(ConversationOwner requester, CancellationToken cancellationToken)
    {
        var lifecycle = await store.ReadSessionLifecycleAsync(requester, cancellationToken).ConfigureAwait(false);
        // Only a Stopped lifecycle changes. Missing lifecycles and other statuses are left as they
        // are, and the with copy keeps the other fields.
        if (lifecycle?.Status == SessionStatus.Stopped)
        {
            await SaveSessionLifecycleAsync(lifecycle with { Status = SessionStatus.Active }, cancellationToken).ConfigureAwait(false);
        }
    }
}
