/*
 * Saves an edit to one session's configuration, and creates or reopens a project folder record.
 * SaveConfigurationAsync reads the session, its open runtime and its owning project under the
 * roster gate. It then works out the model, folder grants, primary folder and created workspaces
 * outside the gate, writes only when something differs, and reports back through a caller-supplied
 * outcome object. CreateProjectAsync runs inside WriteRosterAsync. It either returns a matching
 * existing project, refreshing that project's settings when it has no understanding path, or it
 * validates and stores a new project with bookmarks and runners copied from the parent. It then
 * returns the current project view.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Coordinates the currently running sessions.
/// </summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Holds the results that SaveConfigurationAsync fills in field by field, so the caller can
    /// read whatever was set before a return or an exception.
    /// </summary>
    private sealed class ConfigurationSaveOutcome
    {
        /// <summary>
        /// Session view captured under the roster gate; it stays set even if a later step throws.
        /// </summary>
        public object? View;
        public StoredSession? Result;
        /// <summary>
        /// Deferred notification for the caller to run; it stays null when nothing changed and the
        /// session is not open, and on the early unnamed-title return.
        /// </summary>
        public Action? Notify;
        /// <summary>
        /// Compares the effective primaries from EffectivePrimary, not the raw PrimaryDirectory
        /// values.
        /// </summary>
        public bool PrimaryMoved;
        public bool ModelChanged;
    }

    /// <summary>
    /// onlyUnnamed skips sessions that already have a title, initializeModel keeps an existing
    /// usable model, guardGrants filters newly added folders through KeptGrantsAsync, and
    /// removedWorkspace detaches one folder tree.
    /// </summary>
    private async Task SaveConfigurationAsync(
        Guid sessionId,
        Taldenix.Agent.Host.Core.Sessions.SessionConfigurationEdit edit,
        long? expectedRevision,
        AgentExecution? requiredRuntime,
        bool onlyUnnamed,
        bool initializeModel,
        ModelSelection? unusable,
        bool guardGrants,
        string? removedWorkspace,
        ConfigurationSaveOutcome outcome,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the gate is taken; the gate itself is released before the
        // first await.
        cancellationToken.ThrowIfCancellationRequested();
        StoredSession current;
        NativeSession? openSession;
        Project owner;
        using (roster.Gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            current = roster.Sessions.GetValueOrDefault(sessionId) ?? throw new KeyNotFoundException($"Session {sessionId} does not exist.");
            // && binds tighter than ||, so the runtime-open check applies only when
            // requiredRuntime is non-null.
            if (!IsEditableSession(current) || requiredRuntime != null && !executions.IsOpen(requiredRuntime))
            {
                throw new InvalidOperationException("The session is not available for configuration changes.");
            }

            // A null expectedRevision skips the check; for example, expected 4 against a stored
            // revision of 5 throws.
            if (expectedRevision is { } expected && current.Revision != expected)
            {
                throw new SessionStoreConcurrencyException("The session metadata changed.");
            }

            openSession = OpenSession(sessionId);
            outcome.View = observations.SessionView(sessionId);
            // First throws if no roster project matches the session's ProjectId.
            owner = roster.Projects.First(project => project.Id == current.ProjectId);
        }

        // Naming-only calls return the stored session without writing when it already has a real
        // title.
        if (onlyUnnamed && current.Title != UnnamedSession)
        {
            outcome.Result = current;
            return;
        }

        // Model replacement is an action, not a field merge. It must never
        // inherit thinking/tier from the current runtime while editing
        // something else. The guard runs before any session store write so
        // a rejected action cannot leave a partially saved choice behind.
        var model = edit.Model is null ? current.Model :
            new ModelSelection(edit.Model.Route, edit.Thinking.ToSdk())
            { ServiceTier = edit.Tier.ToSdk() };
        // An existing model that is not the unusable one wins over edit.Model here, so an
        // initializing call never replaces a working choice.
        if (initializeModel && current.Model is not null && current.Model != unusable)
        {
            model = current.Model;
        }
        // Thinking and tier adjust the kept model only when no new model was given; a new model
        // already took them in its constructor.
        if (edit.HasThinking && edit.Model is null)
        {
            model = model is null
                ? throw new InvalidOperationException("Choose a model before setting its thinking level.")
                : model with { ThinkingLevel = edit.Thinking.ToSdk() };
        }
        if (edit.HasTier && edit.Model is null)
        {
            model = model is null
                ? throw new InvalidOperationException("Choose a model before setting its service tier.")
                : model with { ServiceTier = edit.Tier.ToSdk() };
        }

        // Validation runs on the final model, before anything is written.
        ModelSelectionRules.Validate(model);

        // A null Grants in the edit keeps the current grants.
        var grants = edit.Grants ?? current.Grants;
        var primary = edit.HasPrimary ? edit.Primary : current.PrimaryDirectory;
        // A primary equal to the owner's working directory is stored as null.
        if (primary == owner.WorkingDirectory) { primary = null; }
        // Only a primary set by this edit is checked, by ordinal match against the owner's
        // directories or the resulting grants; a primary carried over is not rechecked.
        if (edit.HasPrimary && primary is not null && !owner.Directories.Contains(primary, StringComparer.Ordinal) &&
            !(grants ?? []).Contains(primary, StringComparer.Ordinal))
        {
            throw new ArgumentException("A session's Primary must be one of the folders it reaches.", nameof(edit));
        }
        var createdWorkspaces = current.CreatedWorkspaces;
        if (edit.ClaimWorkspace is { } claimedWorkspace)
        {
            // The path is resolved before the existence check and the dedupe, so the list holds
            // resolved paths and a repeated claim adds nothing.
            claimedWorkspace = ToolPaths.Real(claimedWorkspace);
            if (!Directory.Exists(claimedWorkspace))
            {
                throw new DirectoryNotFoundException($"The folder {claimedWorkspace} does not exist. Nothing was selected.");
            }
            if (!createdWorkspaces.Contains(claimedWorkspace, StringComparer.Ordinal))
            {
                createdWorkspaces = [.. createdWorkspaces, claimedWorkspace];
            }
        }
        // A removal withdraws an existing folder attachment without
        // deleting a created generation folder.
        if (removedWorkspace is { } removed)
        {
            // Removal rebuilds grants from current.Directories rather than from any edited grants,
            // drops every entry inside the removed tree, and clears the primary if the current
            // effective primary lies inside it.
            createdWorkspaces = [.. createdWorkspaces.Where(path => !PathContainment.IsWithin(path, removed))];
            grants = [.. current.Directories.Where(path => !PathContainment.IsWithin(ToolPaths.Real(path), removed))];
            if (PathContainment.IsWithin(ToolPaths.Real(EffectivePrimary(current, owner)), removed))
            {
                primary = null;
            }
        }
        if (guardGrants && grants is not null)
        {
            var existingGrants = current.Directories;
            // A path counts as added only when it is absent from current.Directories and is
            // neither the owner's working directory nor one of its folders.
            var addedGrants = grants.Where(path => !existingGrants.Contains(path, StringComparer.Ordinal)
                && path != owner.WorkingDirectory && !owner.Directories.Contains(path, StringComparer.Ordinal)).ToArray();
            if (addedGrants.Length > 0)
            {
                var keptAdded = await KeptGrantsAsync(addedGrants, "session.granted-directories", cancellationToken).ConfigureAwait(false);
                if (keptAdded.Count != addedGrants.Length)
                {
                    // Only rejected additions are dropped: grants [A,B,C] with A existing and B
                    // kept from [B,C] becomes [A,B].
                    grants = grants.Where(path =>
                        !addedGrants.Contains(path, StringComparer.Ordinal) || keptAdded.Contains(path, StringComparer.Ordinal)).ToArray();
                }
            }
        }

        // Read-only reach is sent separately from ordinary grants so a
        // model edit neither drops recorded restrictions nor lets an
        // unrelated grants edit change existing read levels.
        var readGrants = FolderGrants.ReadAfterEdit(null, grants ?? [], edit.ReadGrants, current.Directories, current.ReadDirectories);
        // Null edit fields keep the current values; Grants, primary and workspaces come from the
        // steps above.
        var updated = current with
        {
            Title = edit.Title ?? current.Title,
            Grants = grants,
            ReadDirectories = readGrants,
            Model = model,
            Mode = edit.Mode ?? current.Mode,
            AllowRuntimeBackgroundWork = edit.BackgroundWork ?? current.AllowRuntimeBackgroundWork,
            PrimaryDirectory = primary,
            CreatedWorkspaces = createdWorkspaces,
        };
        // The lists are compared in order with ordinal matching, so merely reordering entries
        // counts as a change.
        var changed = updated.Title != current.Title ||
            updated.Model != current.Model ||
            updated.Mode != current.Mode ||
            updated.AllowRuntimeBackgroundWork != current.AllowRuntimeBackgroundWork ||
            updated.PrimaryDirectory != current.PrimaryDirectory ||
            !updated.Directories.SequenceEqual(current.Directories, StringComparer.Ordinal) ||
            !updated.ReadDirectories.SequenceEqual(current.ReadDirectories, StringComparer.Ordinal) ||
            !updated.CreatedWorkspaces.SequenceEqual(current.CreatedWorkspaces, StringComparer.Ordinal);
        outcome.PrimaryMoved = EffectivePrimary(updated, owner) != EffectivePrimary(current, owner);
        outcome.ModelChanged = updated.Model != current.Model;
        // The store is written only on change, stamped with the current UTC time; the session the
        // store returns becomes the result.
        var result = changed ? await store.SaveSessionAsync(
            updated with { Updated = DateTimeOffset.UtcNow }, cancellationToken).ConfigureAwait(false) : current;
        outcome.Result = result;
        if (changed)
        {
            // The in-memory roster takes the saved copy so it matches the store.
            RememberSession(result, false);
        }
        // An open session always gets the rules recomputed and the saved configuration applied,
        // even when nothing changed; it receives the raw edit.Model alongside the result.
        if (openSession is not null && ProjectOf(openSession) is { } project)
        {
            var (fileRoots, denies) = await RulesForAsync(openSession, project, cancellationToken).ConfigureAwait(false);
            outcome.Notify = openSession.ApplySavedConfiguration(result, edit.Model, fileRoots, denies, project.SystemPrompt);
        }
        else if (changed)
        {
            // A session that is not open only raises Changed for its id, and only after a real
            // write.
            outcome.Notify = () => Changed(sessionId);
        }
    }

    /// <summary>
    /// Wraps the git inspection so that callers get either a snapshot or a
    /// NotAGitRepositoryException, never a null.
    /// </summary>
    private static Func<string, Task<GitRepositorySnapshot>> RequiredGitInspection(
        ICoreGit git, HostScopeTarget target, CancellationToken cancellationToken) =>
        async folder => await ((IGitAccess)git).InspectAsync(target, folder, cancellationToken).ConfigureAwait(false)
            ?? throw new NotAGitRepositoryException(folder);

    public async Task<ProjectSnapshot> CreateProjectAsync(
        ProjectCreate request,
        ProjectSettingsValues values,
        CancellationToken cancellationToken)
    {
        Project node;
        var notifications = new List<Action>();
        // The whole lookup-or-create runs through WriteRosterAsync; store errors are reported with
        // Guid.Empty as the project id.
        node = await WriteRosterAsync(async () =>
        {
            // Repeating a request with the same Id reuses the existing project, but only when its
            // parent and its EnableForChildren flag match.
            var existing = roster.TryGetProject(request.Id);
            if (existing is not null)
            {
                if (existing.ParentId != request.ParentId
                    || existing.Git.EnableForChildren != request.Git.EnableForChildren)
                {
                    throw new InvalidOperationException("The folder already exists with different placement or Git behavior. Open it or choose another name.");
                }

                // An existing project without an understanding path has its name and settings
                // overwritten from this request; one that has a path is returned unchanged.
                if (existing.UnderstandingPath is null)
                {
                    await ApplyDefaultRunnerStampAsync(values, cancellationToken).ConfigureAwait(false);
                    existing = ProjectFromStored(await store.SaveProjectAsync(existing with
                    {
                        Name = request.Name,
                        Severity = values.Error,
                        LogDirectory = values.LogDirectory,
                        LatencyMs = values.Latency,
                        RetentionDays = values.Retention,
                        TraceBytes = values.Bytes,
                        TraceFiles = values.TraceFiles,
                        SystemPrompt = values.System,
                    }, cancellationToken).ConfigureAwait(false));
                    RebuildRosterIndex();
                }
                return existing;
            }

            // Top-level ids must equal the signature of the agent credential, the full directory
            // path and "0"; any other caller-chosen id is rejected.
            if (request.ParentId == TopLevelFolderRoot
                && !string.Equals(request.Id,
                    AgentFiles.Signature(agent.Credential,
                        Path.GetFullPath(request.Directory), "0"),
                    StringComparison.Ordinal))
            {
                throw new ArgumentException("Top-level folder identities are host-owned.", nameof(request));
            }
            // The default name is reserved only at the top level; nested folders may use it.
            if (request.ParentId == TopLevelFolderRoot && string.Equals(request.Name, DefaultProjectName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"\"{DefaultProjectName}\" is reserved for the empty-folder choice.");
            }

            var parent = roster.Projects.FirstOrDefault(project => project.Id == request.ParentId)
                  ?? throw new KeyNotFoundException($"Folder {request.ParentId} does not exist.");
            if (request.ParentId == TopLevelFolderRoot) { request = request with { ParentId = null }; }
            // The entry file and the role must be given together or both left out.
            if ((request.UnderstandingEntry is null) != (request.UnderstandingRole is null))
            {
                throw new ArgumentException("Understanding needs both the selected entry file and the selected role.", nameof(request));
            }
            var understoodPath = request.UnderstandingEntry is null ? null : await UnderstandingCore.ReadAsync(
                Path.GetFullPath(request.Directory),
                Path.GetFullPath(request.UnderstandingEntry),
                request.UnderstandingRole!.Value,
                cancellationToken).ConfigureAwait(false);
            await ApplyDefaultRunnerStampAsync(values, cancellationToken).ConfigureAwait(false);
            StoredProject stored;
            // If the project write fails, the understanding result just read is cancelled before
            // the exception is rethrown.
            try
            {
                stored = await store.SaveProjectAsync(new StoredProject
                {
                    Id = request.Id,
                    Name = request.Name,
                    Directory = Path.GetFullPath(request.Directory),
                    PackageManager = request.PackageManager,
                    RunScript = request.RunScript,
                    DebugScript = request.DebugScript,
                    RebuildScript = request.RebuildScript,
                    Environment = request.Environment,
                    ParentId = request.ParentId,
                    Git = request.Git,
                    Severity = values.Error,
                    LogDirectory = values.LogDirectory,
                    LatencyMs = values.Latency,
                    RetentionDays = values.Retention,
                    TraceBytes = values.Bytes,
                    TraceFiles = values.TraceFiles,
                    SystemPrompt = values.System,
                    UnderstandingPath = understoodPath,
                    UnderstandingRole = request.UnderstandingRole,
                }, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                if (understoodPath is not null) { UnderstandingCore.Cancel(understoodPath); }
                throw;
            }
            // The new project inherits the parent's bookmarks and runners, each saved under the
            // new project's id.
            foreach (var bookmark in OwnerBookmarks(parent))
            {
                await store.SaveBookmarkAsync(stored.Id, bookmark, cancellationToken).ConfigureAwait(false);
            }
            foreach (var runner in OwnerRunners(parent))
            {
                await store.SaveRunnerAsync(stored.Id, runner, cancellationToken).ConfigureAwait(false);
            }
            RebuildRosterIndex();
            return ProjectFromStored(stored);
        }, message => ReportProjectStoreError(Guid.Empty, message)).ConfigureAwait(false);
        // Deferred notifications run after the roster write completes, and the returned snapshot
        // is read fresh from ProjectView.
        await DeferOwnerNotificationAsync(notifications).ConfigureAwait(false);
        return ProjectView(node.Id).Current;
    }
}
