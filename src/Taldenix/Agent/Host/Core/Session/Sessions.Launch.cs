/*
 * Checks a background-worker request against the authority captured from its originating session
 * and builds an immutable WorkerCreation plan, without publishing anything. PrepareAsync resolves
 * the model and normalizes any requested policy so that it can only narrow the captured one. It
 * then either confirms an existing directory or inspects git to plan a new worktree. Worktree
 * inspection creates a temporary AgentRunProcesses, which is tracked in a lock-guarded set.
 * DisposeAsync cancels in-flight preparations through a linked token and releases every inspection
 * still registered. Once disposal has begun, new preparations and new inspections throw
 * ObjectDisposedException.
 */
using System.IO;

using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Prepares every requested worker provider effect in a way that does not leak resources until one
/// synchronous state change succeeds.
/// </summary>
public sealed class WorkerCreationPlanner : IAsyncDisposable
{
    /// <summary>
    /// Guards disposal and inspections, which preparation calls and the close path share.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Holds the per-run process owners created for worktree inspection that have not yet been
    /// released; CloseAsync disposes whatever is still here.
    /// </summary>
    private readonly HashSet<AgentRunProcesses> inspections = [];
    /// <summary>
    /// Cancelled when disposal starts; every preparation token is linked to it, so in-flight work
    /// sees shutdown.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Null until DisposeAsync first runs, then the task of the current close attempt; any non-null
    /// value blocks new preparations.
    /// </summary>
    private Task? disposal;
    private readonly IModelCapabilityResolver models;
    private readonly IFileScopeFactory files;
    private readonly ICommandSandboxProvider processes;
    private readonly ICoreGit git;
    private readonly CoreSettings settings;

    /// <summary>Initializes the planner.</summary>
    public WorkerCreationPlanner(
        IModelCapabilityResolver models,
        IFileScopeFactory files,
        ICommandSandboxProvider processes,
        ICoreGit git,
        CoreSettings settings)
    {
        this.models = models;
        this.files = files;
        this.processes = processes;
        this.git = git;
        this.settings = settings;
    }

    internal ICoreGit Git => git;

    internal Task<ConnectionAbilities> ValidateModelAsync(
        ModelSelection selection,
        CancellationToken cancellationToken) =>
        models.ResolveAsync(selection, cancellationToken);

    /// <summary>
    /// Returns a plan only after all validation, file and git checks pass; any failure surfaces as
    /// an exception and nothing is kept.
    /// </summary>
    internal async Task<WorkerCreation> PrepareAsync(
        string pluginId,
        BackgroundWorkerRequest request,
        ModelSelection? inherited,
        FileScopeSnapshot capturedFiles,
        ExecutionPolicy capturedPolicy,
        string? projectInstructions,
        WorkerCreationVersion version,
        CancellationToken cancellationToken)
    {
        // The linked source cancels on either the caller's token or disposal; reassigning
        // cancellationToken makes every later await observe both, and disposing the source at
        // method end unlinks it from closing.
        using var gateway = BeginPreparation(cancellationToken);
        cancellationToken = gateway.Token;
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(request);
        if (request.OriginatingSessionId == Guid.Empty)
            throw new ArgumentException("The origin identity cannot be empty.", nameof(request));
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Task);
        if (!Enum.IsDefined(request.OutcomeDelivery))
            throw new ArgumentException("Unknown worker outcome delivery.", nameof(request));
        ArgumentNullException.ThrowIfNull(capturedFiles);
        ArgumentNullException.ThrowIfNull(capturedPolicy);
        // Route precedence is the request's model, then the inherited route, else failure.
        var model = request.Model ?? inherited?.Route
            ?? throw new InvalidOperationException("The worker needs an explicit or inherited model route.");
        // When the request names its own model, only its own thinking level is used, even if null.
        // For example, request Model set, ThinkingLevel null, inherited High gives null; with
        // Model null the same inputs give High.
        var thinking = request.Model is null
            ? request.ThinkingLevel ?? inherited?.ThinkingLevel
            : request.ThinkingLevel;
        var selection = new ModelSelection(model, thinking);

        // ToArray copies the roots into fresh read-only arrays, so the lambdas below capture a
        // snapshot that later changes to the caller's collections cannot alter.
        capturedFiles = capturedFiles with
        {
            Roots = Array.AsReadOnly(capturedFiles.Roots.ToArray()),
        };
        capturedPolicy = capturedPolicy with
        {
            WritableRoots = Array.AsReadOnly(capturedPolicy.WritableRoots.ToArray()),
        };
        var requestedPolicy = ResolveWorkerPolicy(request.Policy, capturedPolicy, capturedFiles);
        // True only for a request-supplied AutoApprove policy; an inherited policy never triggers
        // the extra writable-root checks below.
        var restrictToWritableRoots = request.Policy is not null &&
            requestedPolicy.Mode == PermissionMode.AutoApprove;
        // The result is discarded; the call serves as validation before any file or git work.
        await models.ResolveAsync(selection, cancellationToken).ConfigureAwait(false);
        // This scope over the captured roots and policy is used only to read the physical snapshot
        // and stat the target directory.
        using var physicalFiles = files.Create(
            () => capturedFiles,
            _ => Task.FromResult(capturedPolicy),
            null);
        var physical = await physicalFiles.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        WorkerWorktreePlan? worktree = null;

        // A null workspace means reusing the origin's primary working directory.
        switch (request.Workspace ?? new ExistingWorkerDirectory(null))
        {
            case ExistingWorkerDirectory existing:
            {
                var path = existing.Directory ?? physical.WorkingDirectory ?? throw new InvalidOperationException(
                    "The origin has no primary working directory.");
                ArgumentException.ThrowIfNullOrWhiteSpace(path);
                var entry = await physicalFiles.GetInfoAsync(path, cancellationToken).ConfigureAwait(false)
                    ?? throw new DirectoryNotFoundException("The worker directory is unavailable.");
                if (entry.Kind != FileEntryKind.Directory)
                    throw new IOException("The worker workspace is not a directory.");
                // An AutoApprove read-only decision with no rules allows the path only if it lies
                // inside a captured root, proving read authority separately from the requested
                // write policy.
                if (PermissionEvaluator.Decide(
                        [],
                        PermissionMode.AutoApprove,
                        ToolEffect.ReadOnly,
                        new PrimaryInput(PrimaryInputKind.Path, entry.Path),
                        physical.Roots.Select(root => root.Path).ToArray(),
                        null,
                        false,
                        null,
                        null,
                        null).Action != PermissionAction.Allow)
                    throw new UnauthorizedAccessException(
                        "The worker directory is outside the captured grants.");
                // Rebuilds the roots with the worker directory as the sole primary, read-only when
                // an AutoApprove policy does not allow writes there; other roots are kept but
                // demoted, and a root with the same path is replaced.
                var directoryRoots = new List<FileRoot>
                {
                    new(entry.Path, true)
                    {
                        ReadOnly = requestedPolicy.Mode == PermissionMode.AutoApprove &&
                            !Writable(requestedPolicy, entry.Path),
                    },
                };
                directoryRoots.AddRange(physical.Roots.Where(root => root.Path != entry.Path)
                    .Select(root => root with { IsPrimary = false }));
                physical = physical with
                {
                    WorkingDirectory = entry.Path,
                    Roots = Array.AsReadOnly(directoryRoots.ToArray()),
                };
                // This checks writable plus write-denied roots, so a directory under a denied root
                // passes here; its ReadOnly flag set above then lets NarrowFiles accept it as a
                // read-only primary.
                if (restrictToWritableRoots && !Within(requestedPolicy, entry.Path))
                    throw new UnauthorizedAccessException(
                        "The worker directory is outside the requested writable roots.");
                break;
            }
            case NewWorkerWorktree newWorktree:
            {
                // Normalized with ToolPaths.Real so that it compares the same way as the
                // normalized policy roots.
                var managed = ToolPaths.Real(
                    await settings.ReadWorktreesRootAsync(cancellationToken).ConfigureAwait(false));
                // A read-only sandbox is rejected because provisioning a worktree has to write.
                if (requestedPolicy.SandboxLevel == CommandSandboxLevel.ReadOnly)
                    throw new UnauthorizedAccessException("Read-only policy cannot provision a worktree.");
                if (restrictToWritableRoots &&
                    (physical.WorkingDirectory is null ||
                        !Within(requestedPolicy, physical.WorkingDirectory) ||
                        !Writable(requestedPolicy, managed)))
                    throw new UnauthorizedAccessException(
                        "The source or managed destination is outside the requested writable roots.");
                // Git-data read grants for the repository root, if one is found, go into both the
                // file roots and the policy so that inspection can read repository metadata.
                var sourceRoot = SessionManager.RepositoryRoot(newWorktree.RepositoryPath);
                var gitReads = FolderGrants.GitData(
                    physical.Roots,
                    sourceRoot is null ? [] : [sourceRoot]);
                physical = physical with { Roots = [.. physical.Roots, .. gitReads] };
                requestedPolicy = FolderGrants.WithGitData(requestedPolicy, gitReads);
                var timeout = await settings.ReadPluginRetirementTimeoutAsync(cancellationToken)
                    .ConfigureAwait(false);
                AgentRunProcesses inspectionResources;
                // Creation and registration happen under the same lock as the disposal check, so
                // either CloseAsync's snapshot contains this inspection or creation throws.
                lock (gate)
                {
                    ObjectDisposedException.ThrowIf(disposal is not null, this);
                    inspectionResources = new AgentRunProcesses(
                        processes,
                        new ConversationOwner(request.OriginatingSessionId),
                        new HostScopeTarget(
                            HostScopeKind.Session,
                            request.OriginatingSessionId),
                        Guid.NewGuid(),
                        requestedPolicy,
                        [],
                        timeout,
                        null);
                    inspections.Add(inspectionResources);
                }

                // Any preparation failure must still release the otherwise-unpublished per-run
                // resources before the original failure wins.
                try
                {
                    // With a request-specific AutoApprove policy, git sees the narrowed view;
                    // otherwise it sees the full physical view including the git grants.
                    using var gitFiles = files.Create(
                        () => restrictToWritableRoots ? NarrowFiles(physical, requestedPolicy) : physical,
                        _ => Task.FromResult(requestedPolicy),
                        null);
                    var prepared = await git.Bind(inspectionResources, gitFiles, null)
                        .PrepareWorktreeAsync(
                            new HostScopeTarget(HostScopeKind.Session, request.OriginatingSessionId),
                            newWorktree.RepositoryPath,
                            newWorktree.SourceRef,
                            newWorktree.BranchName,
                            cancellationToken).ConfigureAwait(false);
                    // Records the managed root alongside what inspection reported; nothing is
                    // created on disk by this plan itself.
                    worktree = new WorkerWorktreePlan(
                        managed,
                        prepared.RepositoryPath,
                        prepared.CommonDirectory,
                        prepared.RequestedSourceRef,
                        prepared.BaseCommit,
                        prepared.BranchName);
                }
                finally
                {
                    await ReleaseInspectionAsync(inspectionResources).ConfigureAwait(false);
                }
                break;
            }
            default:
                throw new ArgumentException("Unknown worker workspace request.", nameof(request));
        }
        // Narrowing applies to both workspace kinds whenever the request supplied a policy; for
        // non-AutoApprove modes it only stamps the mode.
        if (request.Policy is not null)
            physical = NarrowFiles(physical, requestedPolicy);
        // A final check, so that a cancellation or shutdown arriving during the last steps does
        // not yield a plan.
        cancellationToken.ThrowIfCancellationRequested();
        return new WorkerCreation(
            request.OriginatingSessionId,
            pluginId,
            request.Task,
            request.Instructions ?? projectInstructions,
            selection,
            physical,
            requestedPolicy,
            worktree,
            version,
            request.OutcomeDelivery,
            request.Name);
    }

    /// <summary>
    /// With no requested policy, the captured one is used unchanged. Otherwise only three mode and
    /// sandbox pairings are accepted: Plan with ReadOnly and no writable roots, AutoApprove with
    /// WorkspaceWrite, and BypassPermissions with DangerFullAccess and no writable roots. The roots
    /// are then normalized, readable roots default to the captured ones, and the result must be
    /// covered by the captured policy. For AutoApprove, every writable root must also lie inside a
    /// captured file grant.
    /// </summary>
    private static ExecutionPolicy ResolveWorkerPolicy(
        ExecutionPolicy? requested,
        ExecutionPolicy captured,
        FileScopeSnapshot files)
    {
        if (requested is null) return captured;
        ArgumentNullException.ThrowIfNull(requested.WritableRoots);
        var valid = requested.Mode switch
        {
            PermissionMode.Plan => requested.SandboxLevel == CommandSandboxLevel.ReadOnly &&
                requested.WritableRoots.Count == 0,
            PermissionMode.AutoApprove => requested.SandboxLevel == CommandSandboxLevel.WorkspaceWrite,
            PermissionMode.BypassPermissions => requested.SandboxLevel == CommandSandboxLevel.DangerFullAccess &&
                requested.WritableRoots.Count == 0,
            _ => false,
        };
        if (!valid)
            throw new ArgumentException("Worker policy must use a canonical permission and sandbox shape.", nameof(requested));
        // Each writable root must be non-blank and fully qualified before real-path normalization;
        // two spellings that resolve to the same real path collapse into one entry under ordinal
        // comparison.
        var writable = requested.WritableRoots.Select(root =>
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(root);
            if (!Path.IsPathFullyQualified(root))
                throw new ArgumentException("Writable roots must be absolute.", nameof(requested));
            return ToolPaths.Real(root);
        }).Distinct(StringComparer.Ordinal).ToArray();
        var effective = requested with
        {
            WritableRoots = Array.AsReadOnly(writable),
            WriteDeniedRoots = [.. requested.WriteDeniedRoots.Select(ToolPaths.Real).Distinct(StringComparer.Ordinal)],
            ReadableRoots = requested.ReadableRoots ?? captured.ReadableRoots,
        };
        if (!ExecutionPolicyResolver.Covers(captured, effective))
            throw new UnauthorizedAccessException("Worker policy cannot widen captured execution authority.");
        if (effective.Mode == PermissionMode.AutoApprove && writable.Any(
                root => !files.Roots.Any(grant => PathContainment.IsWithin(root, grant.Path))))
            throw new UnauthorizedAccessException("Requested writable roots exceed the captured file grants.");
        return effective;
    }

    /// <summary>
    /// For AutoApprove, replaces every captured root with the primary plus the policy's writable
    /// and write-denied roots; for other modes only the mode changes.
    /// </summary>
    private static FileScopeSnapshot NarrowFiles(FileScopeSnapshot files, ExecutionPolicy policy)
    {
        if (policy.Mode != PermissionMode.AutoApprove) return files with { Mode = policy.Mode };
        var primary = files.WorkingDirectory ?? throw new InvalidOperationException(
            "Worker files need a primary directory.");
        // Worktree and explicit-directory preflight deliberately prove read authority first. The
        // worker policy then decides whether that primary grant is writable, denied, read-only, or
        // intentionally unreachable; do not collapse the two authorities into one error reason.
        var primaryReadOnly = files.Roots.FirstOrDefault(root => root.Path == primary)?.ReadOnly == true;
        // A primary already marked read-only passes without write permission; otherwise the policy
        // must allow writes to it.
        if (!primaryReadOnly && !Writable(policy, primary))
            throw new UnauthorizedAccessException("The primary directory is outside the requested writable roots.");
        var roots = new List<FileRoot> { new(primary, true) { ReadOnly = primaryReadOnly } };
        // Extra writable roots become non-primary grants and denied roots become read-only grants,
        // with the primary skipped in both lists to avoid duplication.
        roots.AddRange(policy.WritableRoots.Where(root => !string.Equals(root, primary, StringComparison.Ordinal))
            .Select(root => new FileRoot(root, false)));
        roots.AddRange(policy.WriteDeniedRoots.Where(root => root != primary)
            .Select(root => new FileRoot(root, false) { ReadOnly = true }));
        return files with
        {
            Mode = PermissionMode.AutoApprove,
            Roots = Array.AsReadOnly(roots.ToArray()),
        };
    }

    private static bool Writable(ExecutionPolicy policy, string path) =>
        ExecutionPolicyWrites.Allows(policy, path);

    /// <summary>
    /// True when the path lies under any writable or write-denied root, regardless of whether
    /// writing is actually allowed there.
    /// </summary>
    private static bool Within(ExecutionPolicy policy, string path)
    {
        return policy.WritableRoots.Concat(policy.WriteDeniedRoots)
            .Any(root => PathContainment.IsWithin(path, root));
    }

    /// <summary>
    /// Checking disposal under the gate means no preparation can start once DisposeAsync has set
    /// disposal.
    /// </summary>
    private CancellationTokenSource BeginPreparation(CancellationToken cancellationToken)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposal is not null, this);
            return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, closing.Token);
        }
    }

    private async Task ReleaseInspectionAsync(AgentRunProcesses inspection)
    {
        await inspection.DisposeAsync().ConfigureAwait(false);
        // Removal comes only after disposal finishes, so the entry stays visible to CloseAsync
        // while it is being released.
        lock (gate) inspections.Remove(inspection);
    }

    /// <summary>Gates future worker provisioning and cancels provisional resource owners.</summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource? completion;
        lock (gate)
        {
            // Repeat calls share the pending or completed close; a faulted attempt is replaced
            // with a fresh one, so shutdown can be retried.
            if (disposal is { } current && !current.IsFaulted) return new(disposal);
            // Continuations run asynchronously, so callers awaiting disposal do not resume inline
            // inside CloseAsync.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            disposal = completion.Task;
        }
        // The close work runs outside the lock; its outcome reaches callers only through the
        // completion task.
        _ = CloseAsync(completion);
        return new(completion.Task);
    }

    private async Task CloseAsync(TaskCompletionSource completion)
    {
        try
        {
            // Cancelling first lets running preparations unwind before the remaining inspections
            // are released; closing is disposed only after that.
            await closing.CancelAsync().ConfigureAwait(false);
            AgentRunProcesses[] retained;
            lock (gate) retained = inspections.ToArray();
            await Task.WhenAll(retained.Select(ReleaseInspectionAsync)).ConfigureAwait(false);
            closing.Dispose();
            completion.TrySetResult();
        }
        catch (Exception ex) { completion.TrySetException(ex); }
    }
}
