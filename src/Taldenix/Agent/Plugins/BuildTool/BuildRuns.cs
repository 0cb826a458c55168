/*
 * Serves a session's build features (listing actions and runs, starting, reading, cancelling and
 * watching builds) from the coordinator's live runs and the per-owner BuildRunStore. Where a run
 * is known both live and stored, reads prefer the live coordinator state. StartAsync validates the
 * request, loads the workspace configuration, has RecipeAsync turn the request into a recipe and
 * run request, then hands both to BuildAdmission. Subscription turns coordinator Changed events
 * into callback calls that run one at a time, with bursts of events merged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;
using Taldenix.BuildTool.Contracts;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>Frontend-capability actions reconstructed over existing coordinator and store state.</summary>
internal sealed class BuildRuns(BuildToolServices services, IFileAccess files) : IBuildRuns
{
    /// <summary>
    /// Returns the configured actions and profile names for the chosen workspace. When no
    /// configuration can be read, it returns empty lists and the message explaining why.
    /// </summary>
    public async Task<BuildActionList> ListActionsAsync(Guid sessionId, string? workspace, CancellationToken cancellationToken)
    {
        (SessionWorkspace? session, WorkspaceConfiguration? configuration, string message) =
            await SessionWorkspaces.ReadAsync(services, files, new ConversationOwner(sessionId), workspace, cancellationToken).ConfigureAwait(false);

        // Each workspace is paired with its path relative to the session root; for example, root
        // /repo and path /repo/app give "app". A missing session gives an empty list.
        var workspaces = session is null ? [] : session.Workspaces
            .Select(path => new BuildWorkspace(path, Path.GetRelativePath(session.Root, path)))
            .ToArray();

        return configuration is null
            ? new BuildActionList(null, [], [], message, workspaces)
            : new BuildActionList(
                configuration.Workspace,
                configuration.Configuration.BuildActions,
                [.. configuration.Configuration.BuildProfiles.Select(profile => profile.Name)],
                null,
                workspaces);
    }

    /// <summary>
    /// Lists at most 200 runs from start, with the live running run first and stored runs after it.
    /// It also returns how many runs follow the page and the start value for the next page.
    /// </summary>
    public async Task<BuildRunList> ListRunsAsync(ConversationOwner owner, int start, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(start);
        BuildRunStore store = await services.Coordinator.StoreAsync(owner, cancellationToken).ConfigureAwait(false);
        List<BuildRunView> runs = [];
        // Only a run still in progress is added here; a finished latest run is picked up from the
        // store like any other.
        BuildRun? active = services.Coordinator.LatestFor(owner);
        if (active is { IsRunning: true })
        {
            runs.Add(new BuildRunView(active.Id, owner, active.Request.Target, active.Snapshot.State, active.Started, null));
        }
        // All stored summaries are read and paged in memory, so the page size does not limit this
        // read.
        IReadOnlyList<BuildRunSummary> stored = await store.ListAsync(int.MaxValue, cancellationToken).ConfigureAwait(false);
        foreach (BuildRunSummary summary in stored)
        {
            // Skips the stored copy of the live run already added above, so it is not listed
            // twice.
            if (runs.Any(run => run.RunId == summary.RunId))
            {
                continue;
            }
            BuildRunAdmission? recipe = await store.ReadAdmissionAsync(summary.RunId, cancellationToken).ConfigureAwait(false);
            // Stored runs without an admission record are left out, since their start time comes
            // from that record.
            if (recipe is not null)
            {
                runs.Add(new BuildRunView(
                    summary.RunId,
                    owner,
                    RunOutcome.Text(summary.RunData["target"]) ?? string.Empty,
                    summary.State,
                    recipe.AdmittedAt,
                    summary.EndedAt));
            }
        }
        // With 450 runs and start 200, the page holds runs 200 to 399, omitted is 450-200-200=50
        // and the next start is 400. A start past the end gives an empty page, omitted 0 and a
        // null next start.
        BuildRunView[] page = [.. runs.Skip(start).Take(200)];
        int omitted = Math.Max(0, runs.Count - start - page.Length);
        return new BuildRunList(page, omitted, omitted == 0 ? null : start + page.Length);
    }

    /// <summary>
    /// Throws InvalidOperationException for any rejected request and returns the new run's id only
    /// after admission succeeds.
    /// </summary>
    public async Task<Guid> StartAsync(Guid sessionId, BuildStart start, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(start);
        // The timeout is in milliseconds, from 1 up to 3600000, which is one hour.
        if (start.TimeoutMs is < 1 or > 3600000)
        {
            throw new InvalidOperationException("timeoutMs must be between 1 and 3600000.");
        }
        var owner = new ConversationOwner(sessionId);
        SessionSnapshot session = await services.Sessions.GetSessionAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The session is unavailable.");
        (SessionWorkspace? scope, WorkspaceConfiguration? configuration, string message) =
            await SessionWorkspaces.ReadAsync(services, files, owner, start.Workspace, cancellationToken).ConfigureAwait(false);
        if (configuration is null) { throw new InvalidOperationException(message); }
        BuildRunStore store = await services.Coordinator.StoreAsync(owner, cancellationToken).ConfigureAwait(false);
        // The id is made before the recipe is built, because a test recipe needs the results
        // directory the store keys by this id.
        var runId = Guid.NewGuid();
        BuildAdmission.Choice chosen = await RecipeAsync(start, configuration, store, runId, owner, cancellationToken).ConfigureAwait(false);
        if (chosen.Recipe is null || chosen.Request is null)
        {
            throw new InvalidOperationException(Message(chosen.Problem!));
        }
        // A worker session shows its build under the session that started it; any other kind of
        // session uses its own id.
        Guid worker = session.Kind == ConversationKind.Worker
            ? (await services.BackgroundWorkers.GetAsync(sessionId, cancellationToken).ConfigureAwait(false))?.OriginatingSessionId
              ?? throw new InvalidOperationException("This worker has no originating session to show its build under.")
            : sessionId;
        (BuildRun? run, var diagnostic) = await new BuildAdmission(services).StartAsync(
            chosen.Recipe,
            chosen.Request,
            runId,
            session.ProjectId,
            owner,
            worker,
            configuration.Workspace,
            new ConversationCommandSource(owner, Guid.Empty, "remote-build-" + Guid.NewGuid().ToString("N")),
            store,
            TimeSpan.FromMilliseconds(start.TimeoutMs),
            cancellationToken).ConfigureAwait(false);
        // A null run means admission refused the start, and its diagnostic becomes the exception
        // message.
        return run is null ? throw new InvalidOperationException(Message(diagnostic!)) : run.Id;
    }

    /// <summary>
    /// Returns a Choice holding either a recipe with its request or a problem. Input problems found
    /// by the shared validators come back as that problem, while malformed requests throw.
    /// </summary>
    private async Task<BuildAdmission.Choice> RecipeAsync(
        BuildStart start,
        WorkspaceConfiguration configuration,
        BuildRunStore store,
        Guid runId,
        ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        // Action runs are built entirely from the configured action and its values; the checks
        // below apply only to build and test.
        if (start.Kind == "action")
        {
            return BuildRecipes.Action(configuration, start.ActionName ?? string.Empty, start.ActionValues ?? new Dictionary<string, string>(), services.Shell);
        }
        if (start.Kind is not "build" and not "test")
        {
            throw new InvalidOperationException("Kind must be action, build or test.");
        }
        // A build with no operation, or with operation "build", passes this check.
        if (start.Kind == "build" && start.Operation is not null and not "build")
        {
            throw new InvalidOperationException("Operation must be build.");
        }
        // The configuration defaults to Debug. If the configuration or framework value is
        // rejected, the first problem found is returned.
        string configurationName = start.Configuration ?? "Debug";
        ToolDiagnostic? json = BuildInputs.Argument("configuration", configurationName)
            ?? BuildInputs.Argument("framework", start.Framework);
        if (json is not null) { return new BuildAdmission.Choice(null, null, json); }
        // Tests read the target from TestProject and builds from Target.
        string target = (start.Kind == "test" ? start.TestProject : start.Target)
            ?? throw new InvalidOperationException("A target is required.");
        IFileScope scope = await CommandOwners.ScopeAsync(files, services.Sessions, owner, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The session is unavailable.");
        // A relative target is resolved against the workspace root. The lookup goes through the
        // session's file scope, so a target it cannot see is reported as unavailable.
        FileEntry entry = await scope.GetInfoAsync(Path.GetFullPath(target, configuration.Workspace), cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The requested target is unavailable.");
        if (entry.Kind != FileEntryKind.File)
        {
            throw new InvalidOperationException("The target must be a file.");
        }
        (BuildProfile? profile, ToolDiagnostic? profileProblem) = BuildRecipes.Profile(
            configuration.Configuration, start.Profile, "profile");
        // An unknown or invalid profile stops the start, with its diagnostic returned.
        if (profileProblem is not null) { return new BuildAdmission.Choice(null, null, profileProblem); }
        JsonNode? selected = null;
        IReadOnlyList<string> steps;
        if (start.Kind == "test")
        {
            // The selection must already be present as a JSON value. Unlike other input problems,
            // a missing selection throws rather than returning a problem.
            if (start.Selection is not JsonElement selection)
            {
                throw new InvalidOperationException("An explicit test selection is required.");
            }
            // The selection is wrapped as a "selection" property before parsing. Parsing yields
            // the TestSelection used for the VSTest filter and the node kept on the run request.
            ToolDiagnostic? selectionProblem = BuildInputs.Selection(JsonSerializer.SerializeToElement(new { selection }), out TestSelection parsed, out selected);
            if (selectionProblem is not null) { return new BuildAdmission.Choice(null, null, selectionProblem); }
            // Test results go to a directory the store owns for this run id.
            string results = await store.TestResultsDirectoryAsync(runId, cancellationToken).ConfigureAwait(false);
            steps = RecipeSteps.Test(entry.Path, configurationName, start.Framework, start.Restore, start.NoBuild, results, VsTestFilter.Build(parsed));
        }
        else
        {
            steps = RecipeSteps.Build(entry.Path, configurationName, start.Framework, start.Restore);
        }
        // The recipe has a single step that runs in the workspace root, wrapped by the profile's
        // launcher when a profile sets one. The request records the resolved target path, the
        // configuration, the selection and whether this is a test.
        return new BuildAdmission.Choice(new BuildRunRecipe(null, start.Kind, [
            new BuildRunStep(RecipeSteps.Typed(profile?.Launcher, configuration.Workspace, steps), configuration.Workspace, null)
        ], null, new Dictionary<string, string>(), null), new RunRequest(entry.Path, configurationName, selected, start.Kind == "test"), null);
    }

    /// <summary>
    /// Returns the section data plus the section's units from start. A next start is given only
    /// while the run is still running, so a reader keeps polling a live run.
    /// </summary>
    public async Task<BuildRunPage> ReadAsync(ConversationOwner owner, Guid runId, string section, int start, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(start);
        BuildRunStore store = await services.Coordinator.StoreAsync(owner, cancellationToken).ConfigureAwait(false);
        BuildRun? live = services.Coordinator.Find(owner, runId);
        // Live run data is used first, then the stored summary. Neither means the run is not known
        // to this owner.
        JsonObject? source = live?.RunData() ?? (await store.ReadSummaryAsync(runId, cancellationToken).ConfigureAwait(false))?.RunData
            ?? throw new KeyNotFoundException("The run is unavailable to this owner.");
        (JsonObject data, IReadOnlyList<PageUnit> units) = RunSections.Read(section, source, store, runId);
        // For a running run with 3 units and start 5, the next start stays 5; once more units
        // arrive, reading resumes from there.
        return new BuildRunPage(
            section,
            JsonSerializer.SerializeToElement(data),
            [.. units.Skip(start).Select(unit => JsonSerializer.SerializeToElement(new { text = unit.Text, array = unit.Array, entry = unit.Entry }))],
            live?.IsRunning == true ? Math.Max(start, units.Count) : null);
    }

    public async Task<BuildCancelView> CancelAsync(ConversationOwner owner, Guid runId, CancellationToken cancellationToken)
    {
        // Cancellation requires coordinator-owned execution state.  Returning an
        // inert success for persisted history would wrongly claim that a build halted.
        BuildRun? run = services.Coordinator.Find(owner, runId);
        if (run is not null)
        {
            BuildCancelResult result = await services.Coordinator.CancelAsync(run, cancellationToken).ConfigureAwait(false);
            return new BuildCancelView(result.CancellationRequested, result.TerminalState, result.Settled);
        }
        BuildRunStore store = await services.Coordinator.StoreAsync(owner, cancellationToken).ConfigureAwait(false);
        BuildRunSummary summary = await store.ReadSummaryAsync(runId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The run is unavailable to this owner.");
        // A run known only from history reports that no cancellation was requested, that it is
        // settled, and its stored state.
        return new BuildCancelView(false, summary.State, true);
    }

    /// <summary>
    /// Cancellation is checked once here. The returned subscription stays active until it is
    /// disposed or the coordinator's stop token fires.
    /// </summary>
    public ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IAsyncDisposable>(new Subscription(services.Coordinator, changed));
    }

    private string Message(ToolDiagnostic diagnostic) => diagnostic.Message.Render(
        GroupTools.From([], services.Implementation));

    private sealed class Subscription : IAsyncDisposable
    {
        private readonly BuildRunCoordinator coordinator;
        private readonly CancellationTokenSource stop;
        private readonly Task watching;
        /// <summary>
        /// With one slot and DropOldest, any number of Changed events during a running callback
        /// leave at most one pending notification.
        /// </summary>
        private readonly System.Threading.Channels.Channel<bool> changes =
            System.Threading.Channels.Channel.CreateBounded<bool>(new System.Threading.Channels.BoundedChannelOptions(1)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest
            });

        internal Subscription(BuildRunCoordinator coordinator, Func<CancellationToken, ValueTask> changed)
        {
            this.coordinator = coordinator;
            // Being linked to the coordinator's stop token means coordinator shutdown also ends
            // the watch loop.
            stop = CancellationTokenSource.CreateLinkedTokenSource(coordinator.StopToken);
            coordinator.Changed += Changed;
            // The loop starts after the handler is attached, so no change raised from now on is
            // missed.
            watching = WatchAsync(changed);
        }

        /// <summary>
        /// TryWrite never blocks the thread raising the event; with DropOldest a full slot still
        /// holds a notification.
        /// </summary>
        private void Changed() => changes.Writer.TryWrite(true);

        private async Task WatchAsync(Func<CancellationToken, ValueTask> changed)
        {
            try
            {
                // Callbacks are awaited one after another, so they never overlap for one
                // subscription.
                await foreach (bool _ in changes.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
                {
                    await changed(stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Detaches first so no new notices arrive, cancels the loop, and waits for it to end
        /// before disposing the token source. A callback that is running when this is called
        /// receives the cancelled token.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            coordinator.Changed -= Changed;
            await stop.CancelAsync().ConfigureAwait(false);
            try { await watching.ConfigureAwait(false); }
            finally { stop.Dispose(); }
        }
    }
}
