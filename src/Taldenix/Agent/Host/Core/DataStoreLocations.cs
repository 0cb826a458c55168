using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Serilog;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// The one place holding the path to the <see cref="DataStore"/> folder.
/// </summary>
/// <remarks>
/// <para>
/// A missing location means the default under the home directory. Persistence
/// keeps the location; moving copies the folders, records the new location
/// and only then deletes the old copies. Everything holding files under the
/// folder releases them during the move and reopens them afterwards.
/// </para>
/// <para>
/// Project stores live under the same folder, each recorded with its working
/// folder under <c>data-store/project-stores</c>, so they follow a move; a
/// project store without a recorded working folder refuses the move until
/// its project is opened once.
/// </para>
/// <para>
/// The <c>data-store.location</c> setting drives the same move; a value that
/// cannot be used is shown in the settings window and the log.
/// </para>
/// </remarks>
public sealed partial class DataStoreLocations : IChangeNotifier
{
    /// <summary>
    /// Set only for the flow running a holder's release or reopen, so the files that call opens
    /// pass straight through instead of waiting on the move it belongs to.
    /// </summary>
    private static readonly AsyncLocal<bool> InsideMove = new();

    /// <summary>
    /// Shown as the work stop's label while the move holds it.
    /// </summary>
    internal const string MoveLabel = "Plugin data move";
    internal const string MoveCancelled = "The move was cancelled; your data stays where it is.";

    private readonly Serilog.ILogger logger;
    private readonly CoreSettings settings;
    private readonly SettingsLocations locations;
    private readonly IPersist persistence;
    private readonly WorkStops workStops;
    private readonly ChangeSignal changes;
    private readonly Lock gate = new();
    /// <summary>Already recorded project stores: project, plugin, working folder.</summary>
    private readonly HashSet<(Guid Project, string PluginId, string Folder)> recorded = [];
    /// <summary>
    /// Cached load of the location, shared by every reader; a faulted or cancelled load is dropped
    /// on the next read.
    /// </summary>
    private Task<string?>? location;
    /// <summary>
    /// Tail of the chain of setting-driven moves; each new change awaits this one, so the moves run
    /// in the order the values were written.
    /// </summary>
    private Task settingMove = Task.CompletedTask;
    private IChangeSubscription? watch;

    /// <summary>
    /// Bounds each wait of a move: draining users, each release or reopen, and waiting for open
    /// files to close.
    /// </summary>
    internal TimeSpan Limit { get; init; } = TimeSpan.FromSeconds(30);

    public DataStoreLocations(CoreSettings settings, SettingsLocations locations, IPersist persistence, WorkStops workStops, Serilog.ILogger logger)
    {
        this.settings = settings;
        this.locations = locations;
        this.persistence = persistence;
        this.workStops = workStops;
        // Every entry this instance logs carries the same source, whatever context the injected
        // logger had.
        this.logger = logger.ForContext("SourceContext", "Taldenix.Agent.Host.DataStore");
        changes = new ChangeSignal("DataStoreLocations", logger);
    }

    /// <summary>What the settings window shows.</summary>
    public DataStoreMoveState State
    {
        get
        {
            using (useGate.EnterScope()) { return state; }
        }
    }

    /// <summary>
    /// The setting move waiting its turn, for a test that waits for the chain.
    /// </summary>
    internal Task SettingMove
    {
        get
        {
            using (gate.EnterScope()) { return settingMove; }
        }
    }

    /// <inheritdoc/>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
        changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>
    /// Reads the configured data store folder, or <c>null</c> when
    /// none is set and the default applies.
    /// </summary>
    /// <remarks>
    /// Reads persistence rather than the <see cref="CoreSettings"/> that own
    /// <c>settings.json</c>, so a failure to load that settings file can never
    /// take the host down with it.
    /// </remarks>
    public Task<string?> ReadLocationAsync(CancellationToken cancellationToken = default)
    {
        Task<string?>? projected;
        lock (gate)
        {
            // The cached task is checked before reuse so a transient persistence failure is not
            // served to every later caller.
            Task<string?>? earlier = location;
            // A failed load is not kept: the next caller loads again.
            if (earlier is { IsFaulted: true } or { IsCanceled: true }) { location = null; }

            Task<string?>? current = location;
            if (current is null) { location = current = LoadAsync(); }
            projected = current;
        }
        // Cancelling here stops only this caller's wait; the shared load keeps running for the
        // others.
        return projected.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// The folder holding the <c>user</c> and <c>projects</c> folders: the
    /// configured one, or the default under the home directory when none is set.
    /// </summary>
    public async Task<string> ReadRootAsync(CancellationToken cancellationToken = default) =>
        RootOf(await ReadLocationAsync(cancellationToken));

    /// <summary>The root when the configured one is missing or was not given.</summary>
    public string DefaultRoot => RootOf(null);

    /// <summary>
    /// Holds the store files open until the returned scope is disposed, and
    /// refuses to begin while an earlier move keeps them shut.
    /// </summary>
    /// <remarks>
    /// The scope names the <em>outermost</em> active plugin invocation on
    /// this flow as the user, so a plugin's nested work (its core-settings
    /// store, a project store opened inside one of its calls) is counted
    /// once. A plugin already in a call through this locations instance
    /// passes straight through, so a release cannot deadlock on its own
    /// use.
    /// </remarks>
    internal async ValueTask<IDisposable> EnterAsync(PluginGenerationLifetime? generation, CancellationToken cancellationToken)
    {
        // A holder's release or reopen already runs inside the move, so it must not wait for the
        // move to end.
        if (InsideMove.Value) { return Use.None; }
        PluginGenerationLifetime.Invocation? invocation = generation?.OutermostActiveInvocation();
        // Without a plugin invocation each call gets its own user, so two calls from the host are
        // counted separately.
        object user = invocation ?? new object();
        while (true)
        {
            Task pause;
            lock (useGate)
            {
                // A plugin whose release or reopen is under way would otherwise wait on the move
                // that waits on it.
                if (generation is not null && ownersInCall.Contains(generation)) { return Use.None; }
                // A nested use by the same invocation is counted once, so exiting the outer one is
                // what drains it.
                if (users.ContainsKey(user)) { return Use.None; }
                if (!moving)
                {
                    // The name is what the timeout error lists when this user keeps the move
                    // waiting.
                    users[user] = generation?.PluginId ?? "Taldenix";
                    break;
                }
                pause = moveEnded.Task;
            }
            // The loop checks again after the move ends, because another move may have started
            // meanwhile.
            await pause.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        // An invocation's use ends with the invocation itself, not with the returned scope, which
        // is why the idle scope is handed back.
        if (invocation is not null) { invocation.WhenEnded(() => Exit(user)); return Use.None; }
        return new Use(this, user);
    }

    /// <summary>
    /// Registers something that holds files under the folder, until the
    /// returned registration is disposed.
    /// </summary>
    internal async ValueTask<IPluginRegistration> HoldAsync(object owner, string name, IDataStoreHolder holder, Func<string, ValueTask>? disable, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(holder);
        Holder entry = new(owner, name, holder, disable);
        while (true)
        {
            Task pause;
            lock (useGate)
            {
                // Releases and reopens run inside the move, with the move
                // state not yet published: a registration from one of those
                // calls must land straight away, because the move waits on
                // its completion before publishing.
                if (!moving || InsideMove.Value || ownersInCall.Contains(owner))
                {
                    holders.Add(entry);
                    break;
                }
                pause = moveEnded.Task;
            }
            await pause.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        return new Registration(() =>
        {
            lock (useGate) { holders.Remove(entry); }
        });
    }

    /// <summary>
    /// Remembers, under the root being used, the working folder behind a
    /// project store, so it follows a move. A store already recorded by this
    /// instance is not written again.
    /// </summary>
    internal async Task RecordProjectStoreAsync(Guid projectId, string pluginId, string workingFolder, CancellationToken cancellationToken)
    {
        // Stored as a full path so the same folder reached by different relative spellings is
        // recorded once.
        string folder = Path.GetFullPath(workingFolder);
        lock (recorded)
        {
            // The set only spares repeat writes in this instance; after a restart each store is
            // written once more.
            if (!recorded.Add((projectId, pluginId, folder))) { return; }
        }
        await persistence.SaveStringAsync(Store, ProjectStoresPrefix + projectId.ToString("D") + "/" + FeatureDataStore.Segment(pluginId), folder, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves the files to <paramref name="target"/> and switches to them.
    /// </summary>
    /// <remarks>
    /// Takes a work stop first, so neither Taldenix's work nor a plugin's is
    /// going on meanwhile. On any failure after the copy the location and
    /// every reopened plugin go back to the old folder, which is then the
    /// only copy left.
    /// </remarks>
    public async Task<DataStoreMoveResult> MoveAsync(string target, CancellationToken cancellationToken = default)
    {
        Guid request;
        // The work stop blocks both host and plugin work; a cancelled or refused stop returns a
        // result instead of throwing.
        try { request = await workStops.StopWorkAsync(WorkStopOperation.DataStoreMove, MoveLabel, true, null, null, cancellationToken).ConfigureAwait(false); }
        catch (WorkStopCancelledException) { return new DataStoreMoveResult(false, MoveCancelled); }
        catch (InvalidOperationException problem) { return new DataStoreMoveResult(false, problem.Message); }

        // Starts as not moved, so the work stop ends as failed when the move throws.
        DataStoreMoveResult result = new(false, null);
        try
        {
            result = await RunMoveAsync(target, saveSetting: true, cancellationToken).ConfigureAwait(false);
            return result;
        }
        // The cancellation token is spent if the host is already stopping.
        finally { await workStops.EndAsync(request, result.Moved, CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>
    /// Starts watching the setting and, when a location was already recorded,
    /// moves the data store to the folder the setting names.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken = default)
    {
        await WatchSettingAsync(cancellationToken).ConfigureAwait(false);
        string? saved = await persistence.ReadStringAsync(Store, LocationAsset, cancellationToken).ConfigureAwait(false);
        // A first start with nothing saved adopts the setting during load, so there is nothing to
        // move to.
        bool recordedBefore = saved is not null;
        string? current = await ReadLocationAsync(cancellationToken).ConfigureAwait(false);
        string? configured;
        try
        {
            configured = await settings.ReadDataStoreLocationAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException problem)
        {
            // The unusable value is shown but nothing moves; the root already in use stays.
            Publish(current, null, 0, 0, problem.Message);
            logger.Error(problem, "The data store location setting cannot be used; the data store stays at {Root}", RootOf(current));
            return;
        }
        Publish(current, null, 0, 0, null);
        // Compared as roots, so an unset value and the explicit default folder count as the same
        // place.
        if (!recordedBefore || Same(RootOf(current), RootOf(configured))) { return; }
        logger.Information("The data store location setting names {Configured}; the data store moves there from {Root}", RootOf(configured), RootOf(current));
        await RunMoveAsync(configured, saveSetting: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the folders a move to <paramref name="target"/> copies: the user
    /// folder and the project stores. A project store found without a
    /// recorded working folder stops the move before anything is copied.
    /// </summary>
    /// <returns>Each folder's source and where it goes.</returns>
    internal async Task<IReadOnlyList<DataStoreMove.Folder>> PlanAsync(string? target, CancellationToken cancellationToken)
    {
        string? current = await ReadLocationAsync(cancellationToken).ConfigureAwait(false);
        string from = RootOf(current);
        string to = RootOf(target);
        // Nothing to copy when both sides resolve to the same root.
        if (Same(from, to)) { return []; }
        List<DataStoreMove.Folder> folders = [new(Path.Combine(from, "user"), Path.Combine(to, "user"), InWorkingFolder: false)];
        // Between two configured roots the whole projects folder is copied as one, since project
        // stores sit under it on both sides.
        if (current is not null && target is not null)
        {
            folders.Add(new(Path.Combine(current, "projects"), Path.Combine(target, "projects"), InWorkingFolder: false));
            return folders;
        }
        // With the default on one side, project stores live in their working folders, so each one
        // is paired with its place under the configured root.
        foreach ((Guid project, string pluginId, string recordedTo) in await ProjectStoresAsync(cancellationToken).ConfigureAwait(false))
        {
            string source = FeatureDataStore.PathFor(recordedTo, pluginId);
            // When current is null, target is not null, because two nulls would have matched as
            // the same root above.
            string onThisSide = Path.Combine(current ?? target!, "projects", project.ToString(), pluginId);
            // Moving to a configured root copies from the working folder in; moving back to the
            // default copies out into the working folder.
            folders.Add(current is null
                ? new DataStoreMove.Folder(source, onThisSide, InWorkingFolder: false)
                : new DataStoreMove.Folder(onThisSide, source, InWorkingFolder: true));
        }
        // Every project store actually on disk must have a recorded folder to
        // go to; moving without one would hide a project's data from the
        // plugin that holds it.
        if (current is not null)
        {
            string projects = Path.Combine(current, "projects");
            IEnumerable<string> projectStores = Directory.Exists(projects)
                ? Directory.EnumerateDirectories(projects).SelectMany(Directory.EnumerateDirectories)
                : [];
            foreach (string store in projectStores)
            {
                if (folders.Any(folder => Same(folder.Source, store))) { continue; }
                throw new DataStoreMoveException("The project store " + store + " has no recorded project folder to move to. Open its project once, then move again.");
            }
        }
        return folders;
    }

    /// <summary>
    /// Writes the location and makes it the one in use.
    /// </summary>
    internal async Task CommitAsync(string? target, CancellationToken cancellationToken)
    {
        // Null is saved as an empty string so a saved default is told apart from nothing saved,
        // which would adopt the setting again on load.
        await persistence.SaveStringAsync(Store, LocationAsset, target ?? string.Empty, cancellationToken).ConfigureAwait(false);
        lock (gate)
        {
            // The in-memory location changes only after the save succeeded.
            location = Task.FromResult(target);
        }
    }
}
