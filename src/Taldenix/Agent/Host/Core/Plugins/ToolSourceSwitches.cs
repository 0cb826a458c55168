using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Settings;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

// A tool source of a plugin that is switched off for one project. The source is named either by
// its source key or by a control key.
public sealed record ToolSourceSwitch(string PluginId, string SourceId, string? SourceKey, Guid ProjectId)
{
    // The item whose Control Key is the remembered key; `null` when SourceKey is responsible.
    public string? ControlKey { get; init; }

    /// <summary>
    /// SourceKey is null, so equality and Encode go by the control key alone.
    /// </summary>
    public static ToolSourceSwitch ForControlKey(
        string pluginId,
        string sourceId,
        string controlKey,
        Guid projectId) => new(pluginId, sourceId, SourceKey: null, projectId) { ControlKey = controlKey };

    /// <summary>
    /// When a control key is given it wins, and the source key is dropped.
    /// </summary>
    public static ToolSourceSwitch For(
        string pluginId,
        string sourceId,
        string sourceKey,
        string? controlKey,
        Guid projectId) =>
        controlKey is null
            ? new(pluginId, sourceId, sourceKey, projectId)
            : ForControlKey(pluginId, sourceId, controlKey, projectId);
}

public sealed record ToolSourceSwitchChanged(ToolSourceSwitch Switch, bool Enabled);

// Each entry is stored as <plugin>/<source>/source:<key> or <plugin>/<source>/control:<key>.
// The list is a setting of each project; changes to it are relayed to subscribers.
public sealed class ToolSourceSwitches : IChangeNotifier, IDisposable
{
    private const string ControlPrefix = "control:";
    private const string SourcePrefix = "source:";

    private readonly CoreSettings settings;
    private readonly Func<CancellationToken, Task<IReadOnlyCollection<Guid>>> roster;
    private readonly ILogger logger;
    private readonly ChangeFeed<ToolSourceSwitchChanged> changes;
    private ImmutableHashSet<ToolSourceSwitch>? disabled;
    private IChangeSubscription? subscription;
    private readonly SemaphoreSlim gate = new(1, 1);

    public ToolSourceSwitches(
        CoreSettings settings,
        Func<CancellationToken, Task<IReadOnlyCollection<Guid>>> roster,
        ILogger logger)
    {
        this.settings = settings;
        this.roster = roster;
        this.logger = logger.ForContext<ToolSourceSwitches>();

        changes = new ChangeFeed<ToolSourceSwitchChanged>(
            "ToolSources.EnabledChanged",
            nameof(ToolSourceSwitches),
            this.logger);
    }

    // The switches that are off, loaded from the projects' settings the first time something asks.
    public async Task<ImmutableHashSet<ToolSourceSwitch>> GetDisabledAsync(
        CancellationToken cancellationToken = default)
    {
        // This is the fast path with no gate. Volatile.Read pairs with the Volatile.Write calls,
        // so a non-null set is seen fully built.
        var loaded = Volatile.Read(ref disabled);
        if (loaded is not null)
        {
            return loaded;
        }

        // Loading happens under the gate, so concurrent first callers load only once. LoadAsync
        // checks the cache again before reading.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SetEnabledAsync(ToolSourceSwitch target, bool enabled, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentException.ThrowIfNullOrWhiteSpace(target.PluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(target.SourceId);
        // Exactly one of SourceKey and ControlKey must be non-blank. The two checks being equal
        // means both are set or neither is, and either way Encode could not pick a single kind.
        if (string.IsNullOrWhiteSpace(target.SourceKey) == string.IsNullOrWhiteSpace(target.ControlKey))
        {
            throw new ArgumentException(
                "A switch names either a source key or a control key.", nameof(target));
        }
        if (target.ProjectId == Guid.Empty)
        {
            throw new ArgumentException("A switch belongs to an actual project.", nameof(target));
        }
        // Parse splits at the first '/' and then at the first kind marker, so ids that break this
        // rule would read back as a different switch.
        if (!Encodable(target.PluginId, target.SourceId))
        {
            throw new ArgumentException(
                "A switch's plugin id must not contain '/', and its source id must not contain '/control:' or '/source:'.",
                nameof(target));
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        List<ToolSourceSwitchChanged> published;
        try
        {
            // Nothing to do when the switch is already in the requested state.
            if ((await LoadAsync(cancellationToken).ConfigureAwait(false)).Contains(target) != enabled)
            {
                return;
            }

            // Read and write: a project's other devices may have changed the list since this one last read it.
            var list = (await ReadProjectAsync(target.ProjectId, cancellationToken).ConfigureAwait(false))
                .ToList();
            if (enabled)
            {
                // Record equality compares all fields, including ProjectId and the null key, so
                // only entries for exactly this switch are removed.
                list.RemoveAll(entry => Parse(entry, target.ProjectId) == target);
            }
            else if (!list.Any(entry => Parse(entry, target.ProjectId) == target))
            {
                list.Add(Encode(target));
            }

            await SaveProjectAsync(target.ProjectId, list, cancellationToken).ConfigureAwait(false);
            // The list just saved is folded into the cache, so the cache matches the stored list
            // before the gate is released.
            published = Apply(target.ProjectId, list);
        }
        finally
        {
            gate.Release();
        }

        // Publishing happens after the gate is released. SemaphoreSlim is not reentrant, so a
        // subscriber that calls back into this class would otherwise wait on the gate forever.
        foreach (var change in published)
        {
            changes.SendAsync(change);
        }
    }

    public async Task MigrateToControlKeyAsync(
        string pluginId,
        string sourceId,
        string sourceKey,
        string controlKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(controlKey);

        // If the cached state has no match, the durable list has none either, because Apply keeps
        // these two in lock-step.
        if (Volatile.Read(ref disabled) is { } cached
            && !cached.Any(s => s.ControlKey is null
                && s.PluginId == pluginId && s.SourceId == sourceId && s.SourceKey == sourceKey))
        {
            return;
        }

        var published = new List<ToolSourceSwitchChanged>();
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await LoadAsync(cancellationToken).ConfigureAwait(false);
            // Only projects that hold the old source-key entry are rewritten. Each project's list
            // is re-read so changes made elsewhere since loading are kept.
            foreach (var projectId in all
                .Where(s => s.ControlKey is null && s.PluginId == pluginId
                    && s.SourceId == sourceId && s.SourceKey == sourceKey)
                .Select(item => item.ProjectId).Distinct())
            {
                var keyed = ToolSourceSwitch.ForControlKey(pluginId, sourceId, controlKey, projectId);
                var list = (await ReadProjectAsync(projectId, cancellationToken).ConfigureAwait(false)).ToList();
                // Every source-key entry for this plugin, source and key is dropped. Entries that
                // already use a control key are left alone.
                list.RemoveAll(entry => Parse(entry, projectId) is { ControlKey: null } parsed
                    && parsed.PluginId == pluginId
                    && parsed.SourceId == sourceId
                    && parsed.SourceKey == sourceKey);
                // If the control-key entry already exists, it is not added a second time.
                if (!list.Any(entry => Parse(entry, projectId) == keyed))
                {
                    list.Add(Encode(keyed));
                }

                await SaveProjectAsync(projectId, list, cancellationToken).ConfigureAwait(false);
                published.AddRange(Apply(projectId, list));
            }
        }
        finally
        {
            gate.Release();
        }

        foreach (var change in published)
        {
            changes.SendAsync(change);
        }
    }

    public async ValueTask<IPluginRegistration> SubscribeAsync(
        Func<ToolSourceSwitchChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return await changes.SubscribeAsync(
            (_, token) => callback(token),
            cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Notification is only a signal to read the settings; ongoing readers work from the
        // snapshot they loaded and the next one sees the new list.
        Interlocked.Exchange(ref subscription, null)?.DisposeAsync().AsTask();
        gate.Dispose();
    }

    // <plugin>/<source>/<kind>:<item-key>. The plugin id holds no '/' and the source id no kind
    // marker, so Parse splits at the first of each; the item key may itself contain '/'.
    internal static string Encode(ToolSourceSwitch item) =>
        item.ControlKey is { } controlKey
            ? $"{item.PluginId}/{item.SourceId}/{ControlPrefix}{controlKey}"
            : $"{item.PluginId}/{item.SourceId}/{SourcePrefix}{item.SourceKey}";

    internal static ToolSourceSwitch? Parse(string entry, Guid projectId)
    {
        if (string.IsNullOrEmpty(entry))
        {
            return null;
        }

        var separator = entry.IndexOf('/', StringComparison.Ordinal);
        // A '/' at index 0 would leave an empty plugin id, and no '/' at all means the entry has
        // no plugin part.
        if (separator <= 0)
        {
            return null;
        }

        var pluginId = entry[..separator];
        var rest = entry[(separator + 1)..];
        var controlAt = rest.IndexOf($"/{ControlPrefix}", StringComparison.Ordinal);
        var sourceAt = rest.IndexOf($"/{SourcePrefix}", StringComparison.Ordinal);
        // The earliest marker ends the source id, whichever kind it is. For example,
        // "p/s/source:a/control:b" gives source id "s" and source key "a/control:b".
        var end = controlAt < 0 ? sourceAt : sourceAt < 0 ? controlAt : Math.Min(controlAt, sourceAt);
        // An index of 0 means the source id would be empty. An index of -1 means there is no kind
        // marker at all.
        if (end <= 0)
        {
            return null;
        }

        var sourceId = rest[..end];
        var remainder = rest[(end + 1)..];
        if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(sourceId))
        {
            return null;
        }

        // A whitespace-only item key cannot name a source.
        if (remainder.StartsWith(ControlPrefix, StringComparison.Ordinal))
        {
            if (remainder[ControlPrefix.Length..] is not { Length: > 0 } controlKey
                || string.IsNullOrWhiteSpace(controlKey))
            {
                return null;
            }

            return ToolSourceSwitch.ForControlKey(pluginId, sourceId, controlKey, projectId);
        }

        // Getting here means the marker found was "/source:", so the remainder starts with
        // SourcePrefix and slicing past it is in range.
        if (remainder[SourcePrefix.Length..] is not { Length: > 0 } sourceKey
            || string.IsNullOrWhiteSpace(sourceKey))
        {
            return null;
        }

        return new ToolSourceSwitch(pluginId, sourceId, sourceKey, projectId);
    }

    private static bool Encodable(string pluginId, string sourceId) =>
        !pluginId.Contains('/', StringComparison.Ordinal)
            && !sourceId.Contains($"/{ControlPrefix}", StringComparison.Ordinal)
            && !sourceId.Contains($"/{SourcePrefix}", StringComparison.Ordinal);

    // Cancellation here is the caller giving up their wait; the cache is simply filled by a later
    // caller, once, for them all.
    private async Task<ImmutableHashSet<ToolSourceSwitch>> LoadAsync(CancellationToken cancellationToken)
    {
        // The lock is held by the caller. A change while the projects are read may be missed
        // (and is then read anyway) or read once more; either is the same list.
        var loaded = disabled;
        if (loaded is not null)
        {
            return loaded;
        }

        // The subscription is made before the projects are read, so a change that lands during the
        // read still reaches OnSettingChangedAsync afterwards. It is only made once, even if
        // loading is repeated after a cancelled attempt.
        subscription ??= await settings.SubscribeAsync(OnSettingChangedAsync, cancellationToken).ConfigureAwait(false);

        var ids = await roster(cancellationToken).ConfigureAwait(false);
        var all = ImmutableHashSet.CreateBuilder<ToolSourceSwitch>();
        // Distinct keeps a project that appears twice in the roster from being read twice.
        foreach (var projectId in ids.Distinct())
        {
            var list = await ReadProjectAsync(projectId, cancellationToken).ConfigureAwait(false);
            all.UnionWith(ParseList(projectId, list));
        }

        var result = all.ToImmutable();
        // The cache is published only after every project has been read. A cancelled load leaves
        // it null, so the next caller loads again.
        Volatile.Write(ref disabled, result);
        return result;
    }

    private async ValueTask OnSettingChangedAsync(PluginSettingChanged change, CancellationToken cancellationToken)
    {
        if (!string.Equals(change.Key, "tool-sources.disabled", StringComparison.Ordinal)
            || change.Context.ProjectId is not { } projectId)
        {
            return;
        }

        List<ToolSourceSwitchChanged> published;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Nothing has been loaded yet; the first load reads the changed list anyway.
            if (disabled is null)
            {
                return;
            }

            published = Apply(projectId, await ReadProjectAsync(projectId, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                              || !cancellationToken.IsCancellationRequested)
        {
            logger.Error(exception,
                "The {SettingKey} list of project {ProjectId} could not be read after it changed",
                "tool-sources.disabled",
                projectId);
            return;
        }
        finally
        {
            gate.Release();
        }

        foreach (var switchChange in published)
        {
            changes.SendAsync(switchChange);
        }
    }

    // Folds one project's list into the set and returns what changed.
    private List<ToolSourceSwitchChanged> Apply(Guid projectId, IReadOnlyList<string> list)
    {
        // With a null cache, every parsed entry counts as newly disabled.
        var current = disabled ?? ImmutableHashSet<ToolSourceSwitch>.Empty;
        var next = ParseList(projectId, list);
        var ofTheProject = current.Where(item => item.ProjectId == projectId).ToArray();
        var published = new List<ToolSourceSwitchChanged>();
        // Entries new to the set are published as Enabled false.
        published.AddRange(
            next.Where(item => !current.Contains(item)).Select(item => new ToolSourceSwitchChanged(item, false)));
        // Entries of this project that are no longer in the list are published as Enabled true.
        // Entries of other projects are never touched.
        published.AddRange(
            ofTheProject.Where(item => !next.Contains(item)).Select(item => new ToolSourceSwitchChanged(item, true)));

        // The project's old entries are replaced wholesale by the parsed list. For example, a
        // cache of {A1, B1, A2} with project 1's list now {C1} becomes {A2, C1}.
        Volatile.Write(ref disabled, current.Except(ofTheProject).Union(next));

        return published;
    }

    private HashSet<ToolSourceSwitch> ParseList(Guid projectId, IReadOnlyList<string> list)
    {
        var result = new HashSet<ToolSourceSwitch>();
        var malformed = 0;
        foreach (var item in list)
        {
            // Malformed entries are counted and skipped rather than failing the whole list. They
            // stay in storage, because SetEnabledAsync writes back the list it read.
            if (Parse(item, projectId) is { } switched)
            {
                result.Add(switched);
            }
            else
            {
                malformed++;
            }
        }

        if (malformed > 0)
        {
            logger.Warning(
                "{MalformedCount} entries of the {SettingKey} list of project {ProjectId} are malformed and are ignored",
                malformed,
                "tool-sources.disabled",
                projectId);
        }

        return result;
    }

    // The list is held once per database: this project's, in its own database.
    private async Task<IReadOnlyList<string>> ReadProjectAsync(Guid projectId, CancellationToken cancellationToken) =>
        (await settings.Definitions.Values.GetAsync(
                SettingsContext.ForProject(projectId),
                cancellationToken)
            .ConfigureAwait(false))
        .Get<IReadOnlyList<string>>("tool-sources.disabled");

    // An empty list is no setting at all rather than the definition's default spelled out.
    private async Task SaveProjectAsync(Guid projectId, List<string> list, CancellationToken cancellationToken)
    {
        var values = await settings.Definitions.Values.GetAsync(SettingsContext.ForProject(projectId), cancellationToken)
            .ConfigureAwait(false);
        // An empty list clears the setting instead of storing an empty array.
        if (list.Count == 0)
        {
            values.Clear("tool-sources.disabled");
        }
        else
        {
            // A copy is stored, so later changes to the caller's list do not reach the saved
            // value.
            values.Set("tool-sources.disabled", (IReadOnlyList<string>)list.ToArray());
        }

        await settings.Definitions.Values.SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }
}
