using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>ICoreSessions members that no piece of SessionManager holds, written from their callers.</summary>
public sealed partial class SessionManager
{
    private Task? disposing;

    /// <summary>A clear ends the session's running turn; its queued prompts wait behind the closed control.</summary>
    private void DeferScopedPrompts(Guid sessionId) => PromptControlFor(sessionId).Cancellation?.Cancel();

    /// <summary>
    /// Worker results reach the session through its prompt pump, which the clear's closed control
    /// holds and its last step drains: there is nothing more to hold here.
    /// </summary>
    private static void DeferWorkerAppends(Guid sessionId, List<Action> pending)
    {
    }

    /// <summary>Remembers the model last chosen; a session with no usable model of its own opens on it.</summary>
    public async Task RememberAsync(ModelChoice choice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choice);
        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        values.Set("last-connection-id", choice.ConnectionId);
        values.Set("last-provider-id", choice.ProviderId);
        values.Set("last-model-id", choice.ModelId);
        await settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<PersonalDenyRule>> GetDeniedActionsAsync(CancellationToken cancellationToken = default) =>
        permissionRules.GetEntriesAsync(cancellationToken);

    public Task<StructuredChangeResult> ChangeDeniedActionAsync(string id, DenyRule rule, string expectedHash,
        CancellationToken cancellationToken = default) =>
        permissionRules.ChangeAsync(id, rule, expectedHash, cancellationToken);

    /// <summary>Runs DisposeCoreAsync once; every caller awaits that one run, then its notifications go out.</summary>
    public async ValueTask DisposeAsync()
    {
        Task work;
        lock (roster.Gate) work = disposing ??= Task.Run(async () =>
        {
            List<Action> notifications = [];
            await DisposeCoreAsync(notifications).ConfigureAwait(false);
            foreach (var notify in notifications) notify();
        });
        await work.ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the session snapshots of every live project, then reconciles the published session
    /// views and, after them, the project views (whose counts read the sessions). During shutdown
    /// nothing is read, so every published view is reconciled as removed. The returned action
    /// sends the changes, the projects' first, then the selection when it moved to another
    /// project or session.
    /// </summary>
    private async Task<Action> PrepareManagedNotificationsAsync()
    {
        Project[] projects;
        using (roster.Gate.EnterScope())
            projects = lifetime.ShuttingDown ? [] : [.. roster.Projects.Where(project => !project.Archived)];
        List<SessionSnapshot> snapshots = [];
        foreach (var project in projects)
        {
            try
            {
                snapshots.AddRange(await ReadSessionSnapshotsAsync(project.Id, false, null, null, CancellationToken.None)
                    .ConfigureAwait(false));
            }
            // A project that left the roster meanwhile has no sessions to publish.
            catch (KeyNotFoundException) { }
        }
        ViewChanges<SessionSnapshot> sessions;
        using (roster.Gate.EnterScope())
            sessions = observations.ReconcileSessions(
                snapshots.Select(snapshot => (snapshot.Id, snapshot)),
                areEquivalent: (current, snapshot) => current == snapshot,
                repair: current => current);
        var projectNotifications = PrepareProjectNotifications();
        SessionSelection? moved = null;
        using (roster.Gate.EnterScope())
            if (!lifetime.ShuttingDown && (SelectedProjectView?.Current, SelectedSessionView?.Current) is var (project, session)
                && (project?.Id, session?.Id) != publishedSelection)
            {
                publishedSelection = (project?.Id, session?.Id);
                moved = new SessionSelection(project!, session!);
            }
        return () =>
        {
            projectNotifications();
            sessions.Send(observations.SessionChanges, (kind, snapshot) => new SessionChanged(kind, snapshot));
            if (moved is not null) observations.SelectionChanges.SendAsync(moved);
        };
    }

    /// <summary>The project and session the selection feed last carried.</summary>
    private (Guid? Project, Guid? Session) publishedSelection;

    /// <summary>Resolves once every roster write issued so far has landed.</summary>
    private Task FlushAsync() => roster.Writes;

    /// <summary>
    /// Runs one queued roster write after the previous one. A failure goes to the caller's
    /// callback and, when given, to the landing; the slot is always released for the next write.
    /// </summary>
    private async Task SaveAfterAsync(Task previous, Func<Task> write, Action<string> failed,
        TaskCompletionSource mine, TaskCompletionSource? completion)
    {
        try
        {
            await previous.ConfigureAwait(false);
            await write().ConfigureAwait(false);
            completion?.TrySetResult();
        }
        catch (Exception error)
        {
            logger.Error(error, "A session roster write failed");
            failed(error.Message);
            completion?.TrySetException(error);
        }
        finally
        {
            mine.TrySetResult();
        }
    }

    /// <summary>
    /// Closes an open runtime and retires it. With removeFromRoster the session change is raised
    /// at once; otherwise the caller raises it with its own change.
    /// </summary>
    private async Task CloseAsync(NativeSession runtime, bool removeFromRoster)
    {
        IAsyncDisposable? owned;
        lock (roster.Gate)
        {
            if (!executions.Close(runtime, out owned)) return;
            OwnRuntimeRetirement(runtime);
        }
        await ResumeRetirementAsync(new RuntimeRetirement(runtime, owned!) { ChangesDisposed = owned is null })
            .ConfigureAwait(false);
        if (removeFromRoster) Raise(session: runtime.Id);
    }

    /// <summary>
    /// Runs the retirement steps not done yet, in order, marking each once it is done, so a
    /// retirement that failed part way can be resumed: the change subscription, the resource
    /// bridge, the runtime itself, then the drain of its change feeds.
    /// </summary>
    private async Task ResumeRetirementAsync(RuntimeRetirement retirement)
    {
        if (!retirement.ChangesDisposed)
        {
            await retirement.Changes.DisposeAsync().ConfigureAwait(false);
            retirement.ChangesDisposed = true;
        }
        if (!retirement.Detached)
        {
            await DetachNativeResourcesAsync(retirement.Runtime).ConfigureAwait(false);
            retirement.Detached = true;
        }
        if (!retirement.Disposed)
        {
            await retirement.Runtime.DisposeAsync().ConfigureAwait(false);
            retirement.Disposed = true;
        }
        retirement.Drain ??= observations.StartRuntimeRetirementDrain(retirement.Runtime);
    }

    public Task<SteerResult> SteerAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default) =>
        SteerCoreAsync(sessionId, promptId, cancellationToken);

    /// <summary>
    /// Steers a queued prompt into the running turn. Under the prompt control gate the owner is
    /// checked, the runtime admits the steering and the prompt is claimed for that turn; sending
    /// and resolving the claim run in CompleteSteeringAsync after the gate is released.
    /// </summary>
    private async Task<SteerResult> SteerCoreAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken,
        ConversationCommandSource? source = null)
    {
        using var command = BeginCommand();
        var control = PromptControlFor(sessionId);
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        NativeSession.SteeringAdmission? admission = null;
        StoredPromptClaim claim;
        try
        {
            if (source is not null) RequireProjectSession(source, sessionId);
            RequirePromptOwner(sessionId, control);
            if (OpenSession(sessionId) is not { } native)
                return new SteerResult(SteerStatus.NoActiveTurn, "The session has no running turn to steer.");
            admission = native.AdmitSteering(out var refusal, cancellationToken);
            if (admission is null) return refusal!;
            var queue = await store.ReadQueueAsync(new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
            ObserveQueue(sessionId, queue);
            var claims = ObserveQueue(await store.TryClaimAsync(new ConversationOwner(sessionId), queue.Revision,
                Guid.NewGuid(), promptId, admission.TurnId, cancellationToken).ConfigureAwait(false));
            if (claims.Count == 0)
            {
                await admission.DisposeAsync().ConfigureAwait(false);
                return new SteerResult(SteerStatus.Unavailable, "The prompt is no longer waiting.");
            }
            claim = claims[0];
        }
        catch
        {
            if (admission is not null) await admission.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            ReleasePromptControl(control);
            released.TrySetResult();
        }
        return await CompleteSteeringAsync(sessionId, control, admission, claim, released.Task).ConfigureAwait(false);
    }

    public Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default) =>
        SetProjectArchivedAsync(projectId, archived: true, cancellationToken);

    public Task RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default) =>
        SetProjectArchivedAsync(projectId, archived: false, cancellationToken);

    /// <summary>
    /// Archiving a project archives its live sessions first, each with its workers, then the
    /// project row. Restoring brings back the project alone; its sessions are restored one by one.
    /// </summary>
    private async Task SetProjectArchivedAsync(Guid projectId, bool archived, CancellationToken cancellationToken)
    {
        using var command = BeginCommand();
        var project = await ReadProjectAsync(projectId, cancellationToken).ConfigureAwait(false);
        if (project.Archived == archived) return;
        if (archived)
        {
            Guid[] live;
            using (roster.Gate.EnterScope())
                live = [.. roster.Sessions.Values.Where(record => record.ProjectId == projectId && record.Worker is null)
                    .Select(record => record.Id)];
            foreach (var sessionId in live)
                await SetSessionArchivedAsync(sessionId, true, cancellationToken, archiveWorkers: true).ConfigureAwait(false);
            await FlushAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            await store.ArchiveProjectAsync(projectId, cancellationToken).ConfigureAwait(false);
        }
        else await store.RestoreProjectAsync(projectId, cancellationToken).ConfigureAwait(false);
        RememberProject(project with { Archived = archived });
        Raise(PrepareProjectNotifications());
    }

    /// <summary>
    /// Deletes a project with every conversation in it: open runtimes are closed first, then the
    /// store removes the rows and the roster forgets the project and its sessions.
    /// </summary>
    public async Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        NativeSession[] runtimes;
        using (roster.Gate.EnterScope())
            runtimes = [.. roster.Sessions.Values.Where(record => record.ProjectId == projectId)
                .Select(record => OpenSession(record.Id)).OfType<NativeSession>()];
        foreach (var runtime in runtimes) await CloseAsync(runtime, false).ConfigureAwait(false);
        await FlushAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        await store.DeleteProjectAsync(projectId, cancellationToken).ConfigureAwait(false);
        ForgetProject(projectId);
        settingsLocations?.ForgetProject(projectId);
        Raise(PrepareProjectNotifications());
    }

    /// <summary>
    /// Deletes one conversation and its workers: the open runtime is closed, the store removes the
    /// rows, and the roster forgets the session, its workers and its archived row.
    /// </summary>
    public async Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        var record = roster.Sessions.GetValueOrDefault(sessionId)
            ?? await store.ReadSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        if (record is null) return;
        Guid[] owned;
        using (roster.Gate.EnterScope())
            owned = [sessionId, .. roster.Sessions.Values
                .Where(worker => worker.Worker?.OriginatingSessionId == sessionId).Select(worker => worker.Id)];
        foreach (var id in owned)
            if (OpenSession(id) is { } runtime) await CloseAsync(runtime, false).ConfigureAwait(false);
        await FlushAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        await store.DeleteSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        foreach (var id in owned) ForgetSession(id);
        using (roster.Gate.EnterScope()) roster.RemoveArchivedRow(sessionId);
        await RefreshSessionOrderAsync(record.ProjectId).ConfigureAwait(false);
        Raise(session: sessionId);
    }

    /// <summary>The project of a session's record, whether or not the project is archived; null for an unknown session.</summary>
    internal Project? ProjectOf(IAgentSession session) =>
        roster.Sessions.TryGetValue(session.Id, out var record)
            ? roster.Projects.FirstOrDefault(project => project.Id == record.ProjectId)
            : null;

    /// <summary>Whether the open runtime has a turn running that steering could reach.</summary>
    internal bool CanSteer(Guid sessionId) => OpenSession(sessionId) is { Busy: true };

    internal bool CanSteerAttachments(Guid sessionId) => OpenSession(sessionId)?.CanSteerAttachments ?? false;

    /// <summary>
    /// The branch checked out in a workspace, read from its git HEAD and kept until HEAD changes;
    /// null for a detached HEAD, a folder that is no repository or a session with no folder.
    /// </summary>
    internal string? BranchOf(string workspace)
    {
        if (string.IsNullOrEmpty(workspace)) return null;
        var git = Path.Combine(workspace, ".git");
        var head = Directory.Exists(git) ? Path.Combine(git, "HEAD")
            : File.Exists(git) && File.ReadAllText(git).Trim() is var link && link.StartsWith("gitdir:", StringComparison.Ordinal)
                ? Path.Combine(Path.GetFullPath(link["gitdir:".Length..].Trim(), workspace), "HEAD")
                : null;
        if (head is null || !File.Exists(head)) return null;
        var written = File.GetLastWriteTimeUtc(head);
        lock (branches)
            if (branches.TryGetValue(workspace, out var cached) && cached.Item2 == written && cached.Item3 == head)
                return cached.Item1.Length == 0 ? null : cached.Item1;
        var text = File.ReadAllText(head).Trim();
        var branch = text.StartsWith("ref:", StringComparison.Ordinal) ? ShortBranch(text["ref:".Length..].Trim()) : null;
        lock (branches) branches[workspace] = (branch ?? string.Empty, written, head);
        return branch;
    }

    private const int FirstPromptTitleLength = 60;

    /// <summary>
    /// Names a session still called UnnamedSession after its first prompt: the first line of the
    /// first user message among its first FirstPromptScan messages, cut to a title's length. A
    /// session is named at most once a run of the host, and a title set meanwhile is kept.
    /// </summary>
    private async Task NameFromFirstPromptAsync(IAgentSession session)
    {
        if (session.Title != UnnamedSession
            || !roster.Sessions.TryGetValue(session.Id, out var record) || record.Title != UnnamedSession)
            return;
        var prompt = session.Messages.Take(FirstPromptScan)
            .FirstOrDefault(message => message.Role == "user" && !string.IsNullOrWhiteSpace(message.Text));
        if (prompt is null || !executions.BeginNaming(session.Id)) return;
        var line = prompt.Text.Trim().Split('\n')[0].Trim();
        var title = line.Length <= FirstPromptTitleLength ? line : line[..FirstPromptTitleLength].TrimEnd() + "\u2026";
        try
        {
            await SaveSessionEditAsync(session.Id, new SessionConfigurationEdit(Title: title), CancellationToken.None,
                onlyUnnamed: true, prepareIdle: false).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger.Warning(error, "Session {SessionId} could not be named from its first prompt", session.Id);
        }
    }

    /// <summary>
    /// Starts the clock that expires conversation questions at their deadlines, once; the
    /// counterpart of StopQuestionClockAsync.
    /// </summary>
    private async Task StartQuestionClockAsync(CancellationToken cancellationToken)
    {
        await questionClockGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (communicationQuestions is not null || lifetime.ShuttingDown) return;
            communicationQuestions = new ConversationQuestionClock(clock,
                token => store.ReadConversationQuestionDeadlineAsync(token),
                ExpireCommunicationQuestionsAsync);
        }
        finally
        {
            questionClockGate.Release();
        }
    }

    /// <summary>
    /// Adds plugins to the clear participants, the counterpart of ForgetClearParticipantAsync. With a
    /// catalog revision, a plugin forgotten at that revision or a newer one is not added back.
    /// </summary>
    internal async Task AddClearParticipantsAsync(IEnumerable<string> pluginIds, CancellationToken cancellationToken,
        long? catalogRevision = null)
    {
        await clearParticipantsWrites.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
            var current = values.Get<IReadOnlyList<string>>("sessions.clear-participants")
                          ?? Array.Empty<string>();
            var added = pluginIds.Where(id => !current.Contains(id, StringComparer.Ordinal)
                    && (catalogRevision is not { } revision
                        || forgottenClearParticipants.GetValueOrDefault(id, long.MinValue) < revision))
                .Distinct(StringComparer.Ordinal).ToArray();
            if (added.Length == 0) return;
            values.Set("sessions.clear-participants", (IReadOnlyList<string>)[.. current, .. added]);
            await settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            clearParticipantsWrites.Release();
        }
    }
}
