/*
 * Stores plugin settings in two JSON layers, a user file and one file per project, and gives each
 * registered plugin an IHostSettings view over them. Reads go straight to the files. Every write
 * goes through WriteLayerAsync, which does its read, change and replace under one gate shared by
 * all files, then notifies listeners after releasing it. Listeners sit in one shared list and each
 * filters by plugin id. Each one's Subscription counts the callbacks in flight, so disposal can be
 * awaited until they drain. Structured settings are JSON objects of items, changed one item at a
 * time with an optional hash check.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// The host's settings store in JSON files: the user's values in <see cref="SettingsLocations.HomeFile"/>
/// (<c>settings.json</c>) and each project's in <see cref="SettingsLocations.ProjectFile"/>. Each file
/// holds, under <c>settings</c>, one object per plugin id and in it one member per setting key.
/// Definitions registered through <see cref="PrepareDefinitionsAsync"/> give each plugin its typed
/// view of those values.
/// </summary>
public sealed class JsonSettingsProvider : ISettingsProvider
{
    private const string SettingsMember = "settings";
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly SettingsLocations locations;
    /// <summary>
    /// Keyed by plugin id with ordinal comparison; registering the same id again replaces the
    /// earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PreparedSettings> sections = new(StringComparer.Ordinal);
    /// <summary>
    /// One gate for every settings file. It is not reentrant, which is why listeners run only after
    /// it is released.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly List<Func<PluginSettingChanged, CancellationToken, ValueTask>> listeners = [];
    /// <summary>
    /// Incremented once per changed key while the gate is held, so revision order follows the order
    /// in which gated writes ran; a write that throws after numbering leaves a gap.
    /// </summary>
    private long revision;

    public JsonSettingsProvider(SettingsLocations locations)
    {
        ArgumentNullException.ThrowIfNull(locations);
        this.locations = locations;
    }

    /// <inheritdoc />
    public Task<PreparedSettings> PrepareDefinitionsAsync(PluginSettingsDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentException.ThrowIfNullOrWhiteSpace(definition.PluginId);
        // Keys must be non-blank and unique under ordinal comparison, so 'Theme' and 'theme' are
        // two keys while a second 'theme' throws.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var setting in definition.Settings)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(setting.Key);
            if (!seen.Add(setting.Key))
            {
                throw new ArgumentException($"The settings of {definition.PluginId} declare '{setting.Key}' twice.", nameof(definition));
            }
        }

        // The view captures this definition; a later registration replaces the entry, but views
        // already handed out keep the definition they were built with.
        var prepared = new PreparedSettings(definition, new PluginValues(this, definition));
        sections[definition.PluginId] = prepared;
        return Task.FromResult(prepared);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<PreparedSettings>> ReadSectionsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PreparedSettings>>(
            sections.Values.OrderBy(static section => section.Definition.PluginId, StringComparer.Ordinal).ToArray());

    /// <summary>
    /// A null project id selects the user file; any project id selects that project's file.
    /// </summary>
    private string FileOf(Guid? projectId) => projectId is { } id ? locations.ProjectFile(id) : locations.HomeFile;

    private static async Task<JsonObject> ReadFileAsync(string path, CancellationToken cancellationToken)
    {
        // A missing file reads as an empty object, so reads before the first write see no values.
        if (!File.Exists(path))
        {
            return [];
        }

        await using var stream = File.OpenRead(path);
        // A root that is an array, a literal or JSON null fails with InvalidDataException rather
        // than reading as empty.
        return await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false) as JsonObject
            ?? throw new InvalidDataException($"The settings file {path} does not hold a JSON object.");
    }

    private async Task<IReadOnlyDictionary<string, JsonElement>> ReadLayerAsync(string pluginId, Guid? projectId, CancellationToken cancellationToken)
    {
        var file = await ReadFileAsync(FileOf(projectId), cancellationToken).ConfigureAwait(false);
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Only this plugin's object is read; a missing settings member or plugin entry yields no
        // values. A stored JSON null comes back as a Null element, not as a missing key.
        if (file[SettingsMember]?[pluginId] is JsonObject plugin)
        {
            foreach (var (key, value) in plugin)
            {
                values[key] = JsonSerializer.SerializeToElement(value);
            }
        }

        return values;
    }

    /// <summary>Writes the changes into the layer's file in one replace, then tells the subscribers.</summary>
    private async Task WriteLayerAsync(string pluginId, SettingsContext context, IReadOnlyDictionary<string, JsonElement?> changes, CancellationToken cancellationToken)
    {
        if (changes.Count == 0)
        {
            return;
        }

        List<PluginSettingChanged> changed = [];
        // The whole read, change and replace runs under the gate, so a concurrent save of other
        // keys cannot be lost by writing back an older copy of the file.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = FileOf(context.ProjectId);
            var file = await ReadFileAsync(path, cancellationToken).ConfigureAwait(false);
            // A settings member or plugin entry that is missing or not an object is replaced by a
            // new empty object. The entry is created even when every change is a removal.
            var all = file[SettingsMember] as JsonObject ?? (JsonObject)(file[SettingsMember] = new JsonObject())!;
            var plugin = all[pluginId] as JsonObject ?? (JsonObject)(all[pluginId] = new JsonObject())!;
            foreach (var (key, value) in changes)
            {
                if (value is { } element)
                {
                    // A null value removes the key; removing an absent key still counts as a
                    // change and is announced.
                    plugin[key] = JsonNode.Parse(element.GetRawText());
                }
                else
                {
                    plugin.Remove(key);
                }

                // For example, two changes after revision 7 get 8 and 9, in the dictionary's
                // order.
                changed.Add(new PluginSettingChanged(pluginId, key, context, value, value is null, Interlocked.Increment(ref revision)));
            }

            // The project's folder may not exist yet. The text goes to a sibling .tmp file that is
            // then moved over the target, so the file is replaced in one step rather than
            // rewritten in place.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            await File.WriteAllTextAsync(temporary, file.ToJsonString(Indented), Encoding.UTF8, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }

        Func<PluginSettingChanged, CancellationToken, ValueTask>[] current;
        // Copied under the lock, so a callback that subscribes or disposes does not change the
        // list being walked; a subscription disposed after this copy is still skipped by its own
        // ended check.
        lock (listeners)
        {
            current = [.. listeners];
        }

        // Each change goes to each listener in turn and is awaited. A listener that throws stops
        // the rest, and the exception reaches the saver after the file was already replaced.
        foreach (var change in changed)
        {
            foreach (var listener in current)
            {
                await listener(change, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private ValueTask<IChangeSubscription> SubscribeAsync(string pluginId, Func<PluginSettingChanged, CancellationToken, ValueTask> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // The filter refers to the subscription before it is assigned; it can only run after being
        // added below, by which time it is set. Removal finds this same delegate instance.
        Subscription? subscription = null;
        Func<PluginSettingChanged, CancellationToken, ValueTask> filtered =
            (change, token) => change.PluginId == pluginId ? subscription!.RunAsync(callback, change, token) : ValueTask.CompletedTask;
        subscription = new Subscription(() =>
        {
            lock (listeners)
            {
                listeners.Remove(filtered);
            }
        });
        lock (listeners)
        {
            listeners.Add(filtered);
        }

        return ValueTask.FromResult<IChangeSubscription>(subscription);
    }

    /// <summary>
    /// SHA-256 of the element's raw UTF-8 text, as 64 lowercase hex characters. Values read from
    /// the layers are compact serializations, so hashes taken from them agree with each other.
    /// </summary>
    private static string Hash(JsonElement value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value.GetRawText())));

    /// <summary>One plugin's view of the store.</summary>
    private sealed class PluginValues(JsonSettingsProvider store, PluginSettingsDefinition definition) : IHostSettings
    {
        public async ValueTask<PluginSettingValues> GetAsync(SettingsContext context, CancellationToken cancellationToken = default)
        {
            // The user layer is always read; the project layer only for a project context,
            // otherwise an empty map.
            var user = await store.ReadLayerAsync(definition.PluginId, null, cancellationToken).ConfigureAwait(false);
            var project = context.ProjectId is { } id
                ? await store.ReadLayerAsync(definition.PluginId, id, cancellationToken).ConfigureAwait(false)
                : new Dictionary<string, JsonElement>();
            return new PluginSettingValues(definition, context, user, project);
        }

        public async ValueTask SaveAsync(PluginSettingValues values, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(values);
            if (!string.Equals(values.Definition.PluginId, definition.PluginId, StringComparison.Ordinal))
            {
                throw new ArgumentException($"These values belong to {values.Definition.PluginId}, not {definition.PluginId}.", nameof(values));
            }

            // A user-scoped key is written to the user layer even from a project's view, as that is
            // the only layer Get reads it from.
            var userLayer = values.Changes.ToLookup(change => values.Context.ProjectId is not null
                && definition.Settings.Any(setting => setting.Key == change.Key && setting.Scope == SettingScope.User));
            // A lookup key with no entries gives an empty dictionary, so that write returns at
            // once. If the second write throws, the first is already saved and AcceptChanges is
            // not reached.
            await store.WriteLayerAsync(definition.PluginId, SettingsContext.User, userLayer[true].ToDictionary(), cancellationToken).ConfigureAwait(false);
            await store.WriteLayerAsync(definition.PluginId, values.Context, userLayer[false].ToDictionary(), cancellationToken).ConfigureAwait(false);
            values.AcceptChanges();
        }

        public ValueTask<IChangeSubscription> SubscribeAsync(Func<PluginSettingChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
            store.SubscribeAsync(definition.PluginId, callback);

        async ValueTask<IPluginRegistration> IPluginSettings.SubscribeAsync(Func<PluginSettingChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken) =>
            await store.SubscribeAsync(definition.PluginId, callback).ConfigureAwait(false);

        /// <summary>A structured setting is a JSON object of items; each layer holding it is one origin.</summary>
        public async ValueTask<StructuredSettingView> GetStructuredAsync(string key, SettingsContext context, CancellationToken cancellationToken = default)
        {
            RequireStructured(key);
            // The user origin always comes first, then the project origin when the context has a
            // project; each lists only its own layer's items.
            List<StructuredOriginView> origins = [await OriginAsync(key, null, cancellationToken).ConfigureAwait(false)];
            if (context.ProjectId is { } id)
            {
                origins.Add(await OriginAsync(key, id, cancellationToken).ConfigureAwait(false));
            }

            return new StructuredSettingView(key, context, origins);
        }

        public async ValueTask<StructuredChangeResult> ChangeStructuredAsync(StructuredChange change, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(change);
            RequireStructured(change.Key);
            // Project and ProjectLayer targets use the context's project file; any other target,
            // or a context without a project id, uses the user file.
            var projectId = change.Target.Kind is StructuredOriginKind.Project or StructuredOriginKind.ProjectLayer ? change.Context.ProjectId : null;
            var layer = await store.ReadLayerAsync(definition.PluginId, projectId, cancellationToken).ConfigureAwait(false);
            // No stored value, or one that is not an object, starts from no items, so such a value
            // becomes an object on write.
            var items = layer.TryGetValue(change.Key, out var stored) && stored.ValueKind == JsonValueKind.Object
                ? JsonObject.Create(stored)!
                : [];
            var current = items[change.ItemKey] is { } node ? JsonSerializer.SerializeToElement(node) : (JsonElement?)null;
            // With an expected hash, the item must exist and match it; otherwise nothing is
            // written and Conflict carries the current hash, or null when the item is absent.
            // Without one, the change always applies.
            if (change.ExpectedHash is not null && (current is null || Hash(current.Value) != change.ExpectedHash))
            {
                return new StructuredChangeResult(StructuredChangeStatus.Conflict, $"The item '{change.ItemKey}' changed since it was read.", current is { } now ? Hash(now) : null);
            }

            if (change.Value is { } value)
            {
                items[change.ItemKey] = JsonNode.Parse(value.GetRawText());
            }
            else
            {
                items.Remove(change.ItemKey);
            }

            var context = projectId is { } id ? SettingsContext.ForProject(id) : SettingsContext.User;
            // The whole items object is written back as the setting's value, carrying the other
            // items over from the read above.
            await store.WriteLayerAsync(definition.PluginId, context,
                new Dictionary<string, JsonElement?> { [change.Key] = JsonSerializer.SerializeToElement(items) }, cancellationToken).ConfigureAwait(false);
            return new StructuredChangeResult(StructuredChangeStatus.Changed, null, change.Value is { } written ? Hash(written) : null);
        }

        private async Task<StructuredOriginView> OriginAsync(string key, Guid? projectId, CancellationToken cancellationToken)
        {
            var layer = await store.ReadLayerAsync(definition.PluginId, projectId, cancellationToken).ConfigureAwait(false);
            List<StructuredItem> items = [];
            if (layer.TryGetValue(key, out var stored) && stored.ValueKind == JsonValueKind.Object)
            {
                // Items keep the file's member order; Clone lets each value outlive the layer's
                // element, and its hash is what ChangeStructuredAsync compares against.
                items.AddRange(stored.EnumerateObject().Select(item => new StructuredItem(item.Name, item.Value.Clone(), Hash(item.Value), null)));
            }

            return projectId is null
                ? new StructuredOriginView(StructuredOrigin.UserLayer, "Your settings", store.FileOf(null), true, items, null)
                : new StructuredOriginView(StructuredOrigin.ProjectLayer, "This project", store.FileOf(projectId), true, items, null);
        }

        private void RequireStructured(string key)
        {
            var setting = definition.Settings.FirstOrDefault(setting => setting.Key == key)
                ?? throw new KeyNotFoundException($"Unregistered setting '{key}'.");
            if (setting.Type != SettingValueType.Structured)
            {
                throw new InvalidOperationException($"Setting '{key}' is not structured.");
            }
        }
    }

    private sealed class Subscription(Action end) : IChangeSubscription
    {
        /// <summary>
        /// Set for the duration of a callback so code inside it can tell whose callback is running;
        /// the outer value is restored when a callback's save triggers another subscription's
        /// callback.
        /// </summary>
        private static readonly AsyncLocal<Subscription?> Running = new();
        /// <summary>
        /// Completes once the subscription has ended and no callback is in flight; waiters do not
        /// resume on the thread that finishes the last callback.
        /// </summary>
        private readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int ended;
        private int inFlight;

        public async ValueTask RunAsync(Func<PluginSettingChanged, CancellationToken, ValueTask> callback, PluginSettingChanged change, CancellationToken cancellationToken)
        {
            if (Volatile.Read(ref ended) == 1)
            {
                return;
            }

            Interlocked.Increment(ref inFlight);
            var outer = Running.Value;
            Running.Value = this;
            try
            {
                await callback(change, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Running.Value = outer;
                // After disposal, the last callback to finish completes drained; if none was in
                // flight, DisposeAsync does it.
                if (Interlocked.Decrement(ref inFlight) == 0 && Volatile.Read(ref ended) == 1)
                {
                    drained.TrySetResult();
                }
            }
        }

        public Task WaitForClosedDrainAsync(CancellationToken cancellationToken = default)
        {
            // A callback waiting on its own subscription would keep inFlight above zero forever,
            // so that case throws instead of hanging.
            ThrowIfDrainReentrant();
            return drained.Task.WaitAsync(cancellationToken);
        }

        public void ThrowIfDrainReentrant()
        {
            if (ReferenceEquals(Running.Value, this))
            {
                throw new InvalidOperationException("A settings callback cannot wait for its own subscription to drain.");
            }
        }

        public ValueTask DisposeAsync()
        {
            // Only the first dispose removes the listener and may complete drained; later calls do
            // nothing.
            if (Interlocked.Exchange(ref ended, 1) == 0)
            {
                end();
                if (Volatile.Read(ref inFlight) == 0)
                {
                    drained.TrySetResult();
                }
            }

            return ValueTask.CompletedTask;
        }
    }
}
