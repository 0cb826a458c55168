/*
 * Handles three write paths: appending plugin ids to the persisted clear-participants setting,
 * creating a project together with its settings and project session, and creating a background
 * worker from an originating session. Worker creation reads the origin session, project and run
 * defaults under the roster gate. It resolves file scope, policy, attachments and the planner's
 * preparation without holding that gate. It then takes the workflow gate to recheck ownership and
 * enqueue the row reservation. Both creation paths raise their notifications only after their
 * writes have returned.
 */
using System.Runtime.ExceptionServices;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{

  public async Task SetClearParticipantPluginsAsync(IReadOnlyCollection<string> pluginIds,
    long? catalogRevision = null, CancellationToken cancellationToken = default)
  {
    // The semaphore serializes this read-modify-write so two concurrent calls cannot read the same
    // list and each save over the other's additions.
    await this.clearParticipantsWrites.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      PluginSettingValues values = await this.settings.GetAsync(cancellationToken).ConfigureAwait(false);
      IReadOnlyList<string> current = values.Get<IReadOnlyList<string>>("sessions.clear-participants")
                                      ?? Array.Empty<string>();
      // Only ids not already stored are appended, deduplicated ordinally; for example, current [a]
      // and input [a, b, b] give additions [b], and the saved list becomes [a, b] with the
      // existing order kept.
      string[] additions = pluginIds.Where(id => !current.Contains(id, StringComparer.Ordinal)).Distinct(StringComparer
        .Ordinal).ToArray();
      // When every id is already present nothing is saved; the finally block still releases the
      // semaphore.
      if (additions.Length == 0) return;
      values.Set<IReadOnlyList<string>>("sessions.clear-participants", [.. current, .. additions]);
      await this.settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }
    finally
    {
      // Releasing in finally keeps a failed or cancelled read or save from leaving the semaphore
      // held for later callers.
      this.clearParticipantsWrites.Release();
    }
  }

  public async Task<ProjectSnapshot> AddProjectAsync(ProjectCreate request, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(request.GrantedDirectories);
    ArgumentException.ThrowIfNullOrWhiteSpace(request.WorkingDirectory);
    // The admission check runs after argument validation and before any store write, so a refused
    // request leaves nothing to undo.
    this.RequireNewWorkAdmitted();
    // The working directory is passed first, ahead of the granted directories, when the read
    // directories are derived.
    ProjectSettingsValues defaults = new(
      request.Name, request.AgentName, request.Icon, request.Color, request.Instructions,
      request.DefaultModel, request.FilePermission, request.GrantedDirectories
    )
    {
      ReadDirectories = FolderGrants.ReadAfterEdit(request.WorkingDirectory,
        [request.WorkingDirectory, .. request.GrantedDirectories], request.ReadDirectories, [], [])
    };
    // The normalized values are used both for the stored project name and for the settings save,
    // so the two agree.
    ProjectSettingsValues values = defaults.Normalized();
    // The project row, its settings and its project session are made in one roster write; a
    // settings save that fails deletes the row again.
    Project created = await WriteRosterAsync(async () =>
    {
      StoredProject project = await store.CreateProjectAsync(request.WorkingDirectory, values.Name, cancellationToken)
        .ConfigureAwait(false);
      await RefreshProjectOrderAsync().ConfigureAwait(false);
      // The settings record is made before the save so the name is known while saving; the catch
      // block below undoes it on failure.
      RecordSettingsProject(project, values.Name);
      try
      {
        // From here on the project row exists, so later steps use CancellationToken.None to avoid
        // stopping partway and leaving the project half built.
        await SaveProjectSettingsAsync(project.Id, values, CancellationToken.None).ConfigureAwait(false);
      }
      catch (Exception saveFailure)
      {
        // A failed delete is only logged, so the original save failure is still the exception the
        // caller sees.
        try { await store.DeleteProjectAsync(project.Id, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception cleanupFailure)
        {
          logger.Error(cleanupFailure, "The roster row of project {ProjectId}, whose settings could not be saved, could not be deleted", project.Id);
        }
        // This undoes the settings record made before the save.
        settingsLocations?.ForgetProject(project.Id);
        // Rethrowing through ExceptionDispatchInfo keeps the save failure's original stack trace.
        ExceptionDispatchInfo.Capture(saveFailure).Throw();
      }
      Project composed = Compose(project, await GuardedAsync(values, CancellationToken.None).ConfigureAwait(false));
      RememberProject(composed);
      // The project is remembered before its session is read, so the model choice and session
      // startup below can look it up.
      StoredSession session = await store.ReadSessionAsync(project.SessionId, CancellationToken.None).ConfigureAwait(false)
        ?? throw new InvalidOperationException("The project session does not exist.");
      // The session model is chosen from the composed project, and the copy returned by the save
      // is the one remembered.
      session = session with { Model = await InitialSessionModelAsync(composed, CancellationToken.None).ConfigureAwait(false) };
      session = await store.SaveSessionAsync(session, CancellationToken.None).ConfigureAwait(false);
      RememberSession(session, newIdentity: true);
      await FinishSessionInitializationAsync(new ConversationOwner(composed.SessionId), CancellationToken.None)
        .ConfigureAwait(false);
      return composed;
    }, message => logger.Error("A project could not be created: {Message}", message)).ConfigureAwait(false);
    // Notifications are prepared and raised only after the roster write has returned.
    Raise(await PrepareManagedNotificationsAsync().ConfigureAwait(false));
    // The live project view is preferred; a snapshot built from the created project is used only
    // when no view exists.
    return ProjectView(created.Id)?.Current ?? ProjectSnapshotFor(created);
  }

  public async Task<Guid> CreateBackgroundWorkerAsync(
    string pluginId,
    string? workspace,
    Guid workerId,
    BackgroundWorkerRequest request,
    WorkerCreationPlanner planner,
    WorkerCommandAuthority? authority,
    CancellationToken cancellationToken = default)
  {
    StoredSession origin;
    Project project;
    SessionRunIdentity? defaults;
    FileScopeSnapshot captured;
    using (this.roster.Gate.EnterScope())
    {
      // The caller must hold prompt control of the originating session; this is checked again at
      // commit time because the gate is released in between.
      this.RequirePromptOwner(request.OriginatingSessionId,
        this.PromptControlFor(request.OriginatingSessionId));
      origin = this.roster.Sessions[request.OriginatingSessionId];
      // Single throws unless exactly one project is the originating session's.
      project = this.roster.Projects.Single(candidate => IsOriginProject(candidate, origin));
      // Defaults come from the open session when there is one; otherwise only the file snapshot is
      // taken from the session's host scope.
      defaults = this.OpenSession(origin.Id)?.CaptureWorkerDefaults();
      captured = defaults?.Files ??
        this.FileSnapshot(new HostScopeTarget(HostScopeKind.Session, origin.Id));
    }

    using IManagedFileScope scope = this.fileScopes.Create(() => captured, token => OriginPolicyAsync(origin, token));
    // The scope is built from the snapshot taken under the gate and the origin's policy, and the
    // snapshot it returns replaces the captured one before mode and roots are read.
    captured = await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);

    PermissionMode mode = captured.Mode;
    IReadOnlyList<FileRoot>? roots = captured.Roots;
    // Process read extras are loaded only when no captured policy exists.
    ExecutionPolicy policy = defaults?.Policy ?? ExecutionPolicyResolver.Resolve(mode, roots,
      await this.processReadScope.ReadExtrasAsync(cancellationToken).ConfigureAwait(false));
    if (workspace is { } managed)
    {
      // With a workspace, its real path and the git data roots derived from it are added to the
      // roots, the policy and any delegated request policy alike. The request is pointed at the
      // existing directory, and its policy stays null when none was delegated.
      string directory = ToolPaths.Real(managed);
      captured = captured with
      {
        Roots = [.. captured.Roots, new FileRoot(directory, false)]
      };
      policy = WithWorkerFolder(policy, directory);
      IReadOnlyList<FileRoot> gitExceptions = FolderGrants.GitData(captured.Roots, WorkerSources(directory));
      captured = captured with
      {
        Roots = [.. captured.Roots, .. gitExceptions]
      };
      policy = FolderGrants.WithGitData(policy, gitExceptions);
      request = request with
      {
        Workspace = new ExistingWorkerDirectory(directory),
        Policy = request.Policy is { } delegated
          ? FolderGrants.WithGitData(WithWorkerFolder(delegated, directory), gitExceptions)
          : null
      };
    }

    IReadOnlyList<Guid> attachmentPreviewIds = await this
      .DelegatedAttachmentsAsync(origin.Id, request.AttachmentPaths, cancellationToken)
      .ConfigureAwait(false);
    /*
      Catalog and model resolution may consume an unbounded amount of time. Perform it after releasing the roster gate, then revalidate the same owner before committing the prepared child.
    */
    WorkerCreation creation = await planner.PrepareAsync(
      pluginId,
      request,
      defaults?.Model ?? origin.Model,
      captured,
      policy,
      project.SystemPrompt,
      new WorkerCreationVersion(origin.Revision, project.Revision),
      cancellationToken).ConfigureAwait(false);
    // The caller-supplied worker id replaces whatever id the planner produced.
    creation = creation with
    {
      Id = workerId,
      AttachmentPreviewIds = attachmentPreviewIds
    };
    // Inside the workflow gate, ownership, start authority and the family's enabled state are
    // rechecked against anything that changed while the planner ran.
    await this.lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    Action publish;
    StoredSession stored;
    try
    {
      this.RequirePromptOwner(origin.Id, this.PromptControlFor(origin.Id));
      this.RequireWorkerStartAuthority(authority, pluginId, request);
      // A terminal can win after the planner resolved inference.
      // Reject it before persisting the row: a post-insert refusal would have to delete any partially created child and would lose the terminal owner's race.
      this.RequireWorkerFamilyEnabled(pluginId);
      // Asynchronous continuations keep the code after the await from running inline on the thread
      // that completes the queued work.
      TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
      StoredSession? record = null;
      this.Enqueue(
        async () =>
        {
          // Once queued, the reservation ignores the caller's token so it cannot stop between
          // inserting the row and remembering it.
          record = await this.ReserveWorkerAsync(creation, workspace, CancellationToken.None).ConfigureAwait(false);
          this.RememberSession(record, newIdentity: true);
        },
        message => logger.Error("A background worker could not be created: {Message}", message),
        completion);
      await completion.Task.ConfigureAwait(false);
      stored = record!;
      await this.FinishSessionInitializationAsync(new Taldenix.Agent.Sdk.ConversationOwner(stored.Id), CancellationToken.None).ConfigureAwait(false);
      // The notification is prepared inside the gate but published only after the gate is
      // released.
      publish = this.PrepareWorkerNotification(stored);
    }
    finally
    {
      this.lifetime.WorkflowGate.Release();
    }

    publish();
    this.Raise(null, null);
    // The scheduler is woken last, after the row is remembered and initialized, so it can find the
    // new worker.
    this.WakeWorkerScheduler();
    return stored.Id;
  }
}
