/*
 * Defines the host's own settings section, registers it with the settings provider on first use,
 * and offers typed reads and writes of single keys. Every public member reaches the store through
 * PreparedAsync, which registers Definition once and caches the prepared result for all later
 * calls. Reads fetch the whole user-scoped value set and pick one key. Writes fetch that set, set
 * or clear a key, and save the whole set back. Folder settings fall back to computed paths when
 * empty, and each project's own settings live both under a project-scoped key and in a JSON file
 * written through a temporary file.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>How much of the context window a session keeps for replies and where compaction aims.</summary>
public sealed record AgentContextPolicy(int CompactionTargetPercent, int ReservedOutputTokens, int ToolResultMaxChars);

/// <summary>
/// The host's own settings (the "agent-ds.core" section of the settings store): their definition,
/// typed reads of each one with its default, and the writes the host makes itself.
/// </summary>
public sealed class CoreSettings
{
    /// <summary>The settings-store id of the host's own section.</summary>
    public const string PluginId = "agent-ds.core";

    /// <summary>The keys a project can set for itself; a change to one changes that project.</summary>
    public static readonly ImmutableHashSet<string> ProjectKeys = ImmutableHashSet.Create(StringComparer.Ordinal, "workspace.repositories");

    /// <summary>The host's settings, in the order the settings window shows them.</summary>
    public static readonly PluginSettingsDefinition Definition = new(PluginId, "Taldenix",
    [
        Text("theme-id", "Theme"),
        Text("appearance.typography", "Text"),
        Text("inference.embedding", "Embedding model"),
        Number("inference.model-refresh-minutes", 60, "Model list refresh", SettingUnit.Minutes),
        Number("context.response-reserve-tokens", 16000, "Reply reserve", SettingUnit.Tokens),
        Number("context.compaction-target-percent", 35, "Compaction target", SettingUnit.Percent),
        Number("context.tool-result-max-chars", 50000, "Longest tool result", SettingUnit.Characters),
        Number("resources.runtime-output-retention-bytes", 1024 * 1024, "Kept process output", SettingUnit.Bytes),
        Number("agent.max-tool-rounds", 200, "Tool rounds per turn", SettingUnit.Rounds),
        Number("prompts.timeout-seconds", 0, "Question timeout (0: none)", SettingUnit.Seconds),
        Text("broker.url", "Broker URL"),
        Items("sandbox.deny-rules", "Blocked actions"),
        List("sandbox.readable-paths", "Readable paths"),
        List("sandbox.writable-paths", "Writable paths"),
        Text("data-store.location", "Plugin data"),
        Text("attachments.folder", "Attachments"),
        Text("tensor.model-store", "Model files"),
        Text("default-temp-location", "Temporary files"),
        Text("worktrees.root", "Worktrees"),
        Text("native-drivers-location", "Native drivers"),
        Text("plugins.root", "Plugins"),
        Text("extensions.root", "Extensions"),
        Items("plugins.profiles", "Profiles"),
        Items("plugins.core-roles", "Core role choices"),
        Flag("sidebar-collapsed", false, "Sidebar collapsed"),
        List("sidebar.collapsed-projects", "Collapsed projects"),
        Flag("bottom-dock-visible", false, "Bottom panel shown"),
        Text("plugins.file-opener", "Open file links with"),
        Flag("upgrades.ask-for-host-upgrade", true, "Ask before a host upgrade"),
        Flag("upgrades.ask-for-core-upgrade", true, "Ask before a core plugin upgrade"),
        Number("work-stop.force-after-seconds", 0, "Force a work stop after (0: never)", SettingUnit.Seconds),
        Flag("plugins.automatic-fallback", true, "Fall back to the bundled plugin"),
        Number("plugins.retirement-timeout-seconds", 30, "Plugin retirement timeout", SettingUnit.Seconds),
        Number("extensions.startup-timeout-seconds", 30, "Extension startup timeout", SettingUnit.Seconds),
        Text("extensions.python-path", "Python interpreter"),
        Text("diagnostics.log-level", "Log level", "information"),
        Text("plugins.event-log-level", "Plugin event log level", "information"),
        List("tool-sources.disabled", "Disabled tool sources"),
        Text("apple-helper-location", "Apple on-device helper"),
        Items("plugins.set-aside", "Set-aside plugins"),
        List("sessions.clear-participants", "Clear participants"),
        Text("oauth.install-id", "Install id"),
        Text("last-session-id", "Last selected session"),
        Text("last-connection-id", "Last chosen connection"),
        Text("last-provider-id", "Last chosen provider"),
        Text("last-model-id", "Last chosen model"),
        new SettingDefinition("workspace.repositories", SettingValueType.StringList, SettingScope.Project, Json(Array.Empty<string>()), "Workspace repositories", ""),
    ]);

    /// <summary>
    /// The store that receives Definition and hands back the prepared values that every read and
    /// write uses.
    /// </summary>
    private readonly ISettingsProvider provider;
    /// <summary>
    /// Supplies the home directory for folder defaults, and the project file paths and project
    /// lookup used by ReadProjectAsync and SaveProjectAsync.
    /// </summary>
    private readonly SettingsLocations locations;
    /// <summary>
    /// Lets only one caller at a time into the registration step of PreparedAsync, so several
    /// concurrent first calls register Definition only once.
    /// </summary>
    private readonly SemaphoreSlim initializing = new(1, 1);
    /// <summary>
    /// Null until the first successful PreparedAsync; once set it is never cleared, which is why
    /// the fast path can read it without taking the semaphore.
    /// </summary>
    private PreparedSettings? definitions;

    public CoreSettings(ISettingsProvider provider, SettingsLocations locations)
    {
        this.provider = provider;
        this.locations = locations;
    }

    /// <summary>The registered definition and its values; set by <see cref="InitializeAsync"/>.</summary>
    public PreparedSettings Definitions => definitions ?? throw new InvalidOperationException("The core settings are not initialized.");

    /// <summary>Registers the host's definition with the settings store, once.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default) => await PreparedAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Every typed read below goes through here, so each one registers the definition first if
    /// needed and sees the current user-context values of the whole section.
    /// </summary>
    public async Task<PluginSettingValues> GetAsync(CancellationToken cancellationToken = default) =>
        await (await PreparedAsync(cancellationToken).ConfigureAwait(false)).Values.GetAsync(SettingsContext.User, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Expects a whole value set, normally one just read with GetAsync and then changed, so keys
    /// the caller did not touch are written back as they were read.
    /// </summary>
    public async Task SaveAsync(PluginSettingValues values, CancellationToken cancellationToken = default) =>
        await (await PreparedAsync(cancellationToken).ConfigureAwait(false)).Values.SaveAsync(values, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Like the other forwarding members, it registers the definition before subscribing, so no
    /// subscription exists without it.
    /// </summary>
    public async Task<IChangeSubscription> SubscribeAsync(Func<PluginSettingChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
        await (await PreparedAsync(cancellationToken).ConfigureAwait(false)).Values.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Structured settings are the Items keys of Definition; the view groups their items by origin,
    /// which ReadUserItemsAsync filters to the user origins.
    /// </summary>
    public async Task<StructuredSettingView> GetStructuredAsync(string key, SettingsContext context, CancellationToken cancellationToken = default) =>
        await (await PreparedAsync(cancellationToken).ConfigureAwait(false)).Values.GetStructuredAsync(key, context, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// ChangeUserItemAsync builds its change for the user layer with an expected hash and forwards
    /// it here.
    /// </summary>
    public async Task<StructuredChangeResult> ChangeStructuredAsync(StructuredChange change, CancellationToken cancellationToken = default) =>
        await (await PreparedAsync(cancellationToken).ConfigureAwait(false)).Values.ChangeStructuredAsync(change, cancellationToken).ConfigureAwait(false);

    /// <summary>The user's items of a structured setting.</summary>
    public async Task<IReadOnlyList<StructuredItem>> ReadUserItemsAsync(string key, CancellationToken cancellationToken = default) =>
        (await GetStructuredAsync(key, SettingsContext.User, cancellationToken).ConfigureAwait(false)).Origins
            .Where(origin => origin.Origin.Kind is StructuredOriginKind.UserLayer or StructuredOriginKind.User)
            .SelectMany(origin => origin.Items).ToArray();

    /// <summary>Sets (or with a null item removes) one user item of a structured setting, if it still has the expected hash.</summary>
    public Task<StructuredChangeResult> ChangeUserItemAsync(string key, string itemKey, JsonElement? item, string? expectedHash, CancellationToken cancellationToken = default) =>
        ChangeStructuredAsync(new StructuredChange(key, SettingsContext.User, StructuredOrigin.UserLayer, itemKey, item, expectedHash), cancellationToken);

    /// <summary>A broker URL: absolute HTTPS, or HTTP on this machine; anything else is none.</summary>
    public static Uri? ParseBrokerUrl(string? text) =>
        Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback))
            ? url
            : null;

    /// <summary>How long a question waits for its answer; none (null, as the session stores take it) when the setting is 0.</summary>
    public static TimeSpan? QuestionTimeout(PluginSettingValues values)
    {
        // Integer settings are read as long; only a positive value gives a timeout, so 90 gives 90
        // seconds, while the default 0, or any negative value, gives null.
        var seconds = values.Get<long>("prompts.timeout-seconds");
        return seconds > 0 ? TimeSpan.FromSeconds(seconds) : null;
    }

    /// <summary>
    /// TextAsync turns an unset or empty value into null, and ParseBrokerUrl then also turns any
    /// address that is not absolute HTTPS or loopback HTTP into null.
    /// </summary>
    public async Task<Uri?> ReadBrokerUrlAsync(CancellationToken cancellationToken = default) => ParseBrokerUrl(await TextAsync("broker.url", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Stores the address text as given; the scheme and host rules of ParseBrokerUrl apply only
    /// when ReadBrokerUrlAsync reads it back.
    /// </summary>
    public async Task SetBrokerUrlAsync(Uri address, CancellationToken cancellationToken = default)
    {
        // Read, change and save the whole user value set, as all the host's own writes here do.
        var values = await GetAsync(cancellationToken).ConfigureAwait(false);
        values.Set("broker.url", address.ToString());
        await SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> ReadEmbeddingEngineAsync(CancellationToken cancellationToken = default) => await TextAsync("inference.embedding", cancellationToken).ConfigureAwait(false);

    public async Task<StructuredChangeResult> WriteEmbeddingEngineAsync(string? connectionId, CancellationToken cancellationToken = default)
    {
        var values = await GetAsync(cancellationToken).ConfigureAwait(false);
        // A null or empty id clears the key, so its empty default applies again and
        // ReadEmbeddingEngineAsync then reports null.
        if (string.IsNullOrEmpty(connectionId)) values.Clear("inference.embedding");
        else values.Set("inference.embedding", connectionId);
        await SaveAsync(values, cancellationToken).ConfigureAwait(false);
        // The result always reports Changed, carrying the id, or an empty string when the key was
        // cleared.
        return new StructuredChangeResult(StructuredChangeStatus.Changed, null, connectionId ?? string.Empty);
    }

    /// <summary>
    /// This and the next three reads return null rather than an empty string when the setting is
    /// unset.
    /// </summary>
    public async Task<string?> ReadFileOpenerAsync(CancellationToken cancellationToken = default) => await TextAsync("plugins.file-opener", cancellationToken).ConfigureAwait(false);

    public async Task<string?> ReadPythonPathAsync(CancellationToken cancellationToken = default) => await TextAsync("extensions.python-path", cancellationToken).ConfigureAwait(false);

    public async Task<string?> ReadDataStoreLocationAsync(CancellationToken cancellationToken = default) => await TextAsync("data-store.location", cancellationToken).ConfigureAwait(false);

    public async Task<string?> ReadNativeDriversLocationAsync(CancellationToken cancellationToken = default) => await TextAsync("native-drivers-location", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// This and the next three folder reads fall back to ReadStorageDefaultAsync, so they never
    /// return null or an empty path.
    /// </summary>
    public Task<string> ReadAttachmentsFolderAsync(CancellationToken cancellationToken = default) => FolderAsync("attachments.folder", cancellationToken);

    public Task<string> ReadTensorModelStoreAsync(CancellationToken cancellationToken = default) => FolderAsync("tensor.model-store", cancellationToken);

    public Task<string> ReadDefaultTempLocationAsync(CancellationToken cancellationToken = default) => FolderAsync("default-temp-location", cancellationToken);

    public Task<string> ReadWorktreesRootAsync(CancellationToken cancellationToken = default) => FolderAsync("worktrees.root", cancellationToken);

    /// <summary>The folder a storage setting falls back to when it is not set.</summary>
    public Task<string> ReadStorageDefaultAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(key switch
    {
        "attachments.folder" => UserAttachmentSnapshots.DefaultDirectory,
        "tensor.model-store" => Path.Combine(locations.HomeDirectory, "models"),
        "default-temp-location" => Path.Combine(Path.GetTempPath(), "agent-ds"),
        "worktrees.root" => Path.Combine(locations.HomeDirectory, "worktrees"),
        "plugins.root" => Path.Combine(locations.HomeDirectory, "plugins"),
        "extensions.root" => Path.Combine(locations.HomeDirectory, "extensions"),
        _ => throw new ArgumentException($"'{key}' is not a storage setting.", nameof(key)),
    });

    /// <summary>The user's plugin and extension roots; one that is a bundled root is refused for the default.</summary>
    public async Task<UserPackageRoots> ReadPackageRootsAsync(IReadOnlyList<string> bundledRoots, CancellationToken cancellationToken = default)
    {
        // Each root is the user's setting or, when that is empty, its computed default under the
        // home directory.
        var plugins = await FolderAsync("plugins.root", cancellationToken).ConfigureAwait(false);
        var extensions = await FolderAsync("extensions.root", cancellationToken).ConfigureAwait(false);
        // Both sides go through Path.GetFullPath before an ordinal comparison, so a relative path
        // that resolves to a bundled root matches, but a path differing only in letter case does
        // not.
        bool Bundled(string root) => bundledRoots.Any(bundled => string.Equals(Path.GetFullPath(bundled), Path.GetFullPath(root), StringComparison.Ordinal));
        // A root equal to a bundled root is swapped for its default; this method never reports
        // discovery problems, so that list is always empty.
        return new UserPackageRoots(
            Bundled(plugins) ? await ReadStorageDefaultAsync("plugins.root", cancellationToken).ConfigureAwait(false) : plugins,
            Bundled(extensions) ? await ReadStorageDefaultAsync("extensions.root", cancellationToken).ConfigureAwait(false) : extensions,
            ImmutableArray<PluginDiscoveryProblem>.Empty);
    }

    /// <summary>
    /// This and the next two flags default to true in Definition, so an unset value means ask, or
    /// fall back.
    /// </summary>
    public async Task<bool> ReadAskForHostUpgradeAsync(CancellationToken cancellationToken = default) => (await GetAsync(cancellationToken).ConfigureAwait(false)).Get<bool>("upgrades.ask-for-host-upgrade");

    public async Task<bool> ReadAskForCoreUpgradeAsync(CancellationToken cancellationToken = default) => (await GetAsync(cancellationToken).ConfigureAwait(false)).Get<bool>("upgrades.ask-for-core-upgrade");

    public async Task<bool> ReadAutomaticPluginFallbackAsync(CancellationToken cancellationToken = default) => (await GetAsync(cancellationToken).ConfigureAwait(false)).Get<bool>("plugins.automatic-fallback");

    /// <summary>
    /// The default of 30 gives a 30-second timeout; a 0 would give TimeSpan.Zero, not null.
    /// </summary>
    public async Task<TimeSpan> ReadPluginRetirementTimeoutAsync(CancellationToken cancellationToken = default) => TimeSpan.FromSeconds(await NumberAsync("plugins.retirement-timeout-seconds", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Only a positive number gives a time; the default 0 gives null, meaning a work stop is never
    /// forced.
    /// </summary>
    public async Task<TimeSpan?> ReadWorkStopForceAfterAsync(CancellationToken cancellationToken = default) =>
        await NumberAsync("work-stop.force-after-seconds", cancellationToken).ConfigureAwait(false) is > 0 and var seconds ? TimeSpan.FromSeconds(seconds) : null;

    /// <summary>
    /// The default of 60 gives a one-hour refresh interval.
    /// </summary>
    public async Task<TimeSpan> ReadModelRefreshIntervalAsync(CancellationToken cancellationToken = default) => TimeSpan.FromMinutes(await NumberAsync("inference.model-refresh-minutes", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The stored long is cast to int; the default is 200 rounds.
    /// </summary>
    public async Task<int> ReadMaxToolRoundsAsync(CancellationToken cancellationToken = default) => (int)await NumberAsync("agent.max-tool-rounds", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The default is 1024 * 1024, so 1,048,576 bytes of process output are kept.
    /// </summary>
    public async Task<long> ReadRuntimeOutputRetentionAsync(CancellationToken cancellationToken = default) => await NumberAsync("resources.runtime-output-retention-bytes", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// All three values come from one read of the value set; with the defaults the result is
    /// AgentContextPolicy(35, 16000, 50000), in the record's order of compaction percent, reply
    /// reserve, then tool-result length.
    /// </summary>
    public async Task<AgentContextPolicy> ReadContextPolicyAsync(CancellationToken cancellationToken = default)
    {
        var values = await GetAsync(cancellationToken).ConfigureAwait(false);
        return new AgentContextPolicy(
            (int)values.Get<long>("context.compaction-target-percent"),
            (int)values.Get<long>("context.response-reserve-tokens"),
            (int)values.Get<long>("context.tool-result-max-chars"));
    }

    /// <summary>This install's id for the OAuth broker, made and saved on first use.</summary>
    public async Task<string> GetOrCreateOAuthInstallIdAsync(CancellationToken cancellationToken = default)
    {
        // A non-empty stored id is returned as is; an empty value counts as no id yet.
        if (await TextAsync("oauth.install-id", cancellationToken).ConfigureAwait(false) is { } known)
        {
            return known;
        }

        var values = await GetAsync(cancellationToken).ConfigureAwait(false);
        // The "N" format gives 32 hexadecimal digits with no hyphens.
        var id = Guid.NewGuid().ToString("N");
        values.Set("oauth.install-id", id);
        // Saving before returning means later calls find this id through the branch above.
        await SaveAsync(values, cancellationToken).ConfigureAwait(false);
        return id;
    }

    /// <summary>
    /// Reads in the project's context; Definition gives this key an empty list as its default, so
    /// an unset project yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadWorkspaceRepositoriesAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        var prepared = await PreparedAsync(cancellationToken).ConfigureAwait(false);
        return (await prepared.Values.GetAsync(SettingsContext.ForProject(projectId), cancellationToken).ConfigureAwait(false))
            .Get<IReadOnlyList<string>>("workspace.repositories");
    }

    /// <summary>
    /// Reads the values in the project's context so the save writes into that project and not into
    /// the user's settings.
    /// </summary>
    public async Task SaveWorkspaceRepositoriesAsync(Guid projectId, IReadOnlyList<string> entries, CancellationToken cancellationToken = default)
    {
        var prepared = await PreparedAsync(cancellationToken).ConfigureAwait(false);
        var values = await prepared.Values.GetAsync(SettingsContext.ForProject(projectId), cancellationToken).ConfigureAwait(false);
        values.Set("workspace.repositories", entries);
        await prepared.Values.SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the indented output
    /// keeps project files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions ProjectFileOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>A project's own settings from its file in the projects folder; null when it has none or it cannot be read.</summary>
    public async Task<Taldenix.Agent.Host.Core.Projects.ProjectSettingsValues?> ReadProjectAsync(Guid projectId, Serilog.ILogger logger, CancellationToken cancellationToken = default)
    {
        var path = locations.ProjectFile(projectId);
        // A missing file is the normal no-settings case and logs nothing.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            // A null result or an empty Name counts as no settings; null directory lists become
            // empty arrays, so callers never see null there.
            return await JsonSerializer.DeserializeAsync<Taldenix.Agent.Host.Core.Projects.ProjectSettingsValues>(stream, ProjectFileOptions, cancellationToken).ConfigureAwait(false) is { Name.Length: > 0 } values
                ? values with { GrantedDirectories = values.GrantedDirectories ?? [], ReadDirectories = values.ReadDirectories ?? [] }
                : null;
        }
        catch (Exception failure) when (failure is JsonException or IOException)
        {
            // Only JSON and IO failures are logged and turned into null; any other exception,
            // cancellation included, propagates.
            logger.Warning(failure, "The settings of project {ProjectId} in {SettingsFile} could not be read", projectId, path);
            return null;
        }
    }

    /// <summary>Writes a project's own settings to its file, keeping the working directory the file records.</summary>
    public async Task SaveProjectAsync(Guid projectId, Taldenix.Agent.Host.Core.Projects.ProjectSettingsValues values, CancellationToken cancellationToken = default)
    {
        var path = locations.ProjectFile(projectId);
        // Serializing to a node, rather than straight to text, lets the next line set a property
        // that the values themselves do not supply.
        var node = JsonSerializer.SerializeToNode(values.Normalized(), ProjectFileOptions)!.AsObject();
        // The workingDirectory comes from the project lookup, not from the values; when no project
        // is found it is written as JSON null.
        node["workingDirectory"] = (await locations.FindProjectAsync(projectId, cancellationToken).ConfigureAwait(false))?.WorkingDirectory;
        // Creates the projects folder on first save; it does nothing when the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        // Writing to a temporary file first means the move below replaces the project file in one
        // step, so a reader sees the old or the new content.
        await File.WriteAllTextAsync(temporary, node.ToJsonString(ProjectFileOptions), cancellationToken).ConfigureAwait(false);
        // overwrite: true lets the move replace an existing project file.
        File.Move(temporary, path, overwrite: true);
    }

    private async Task<PreparedSettings> PreparedAsync(CancellationToken cancellationToken)
    {
        // The fast path once registered; Volatile.Read makes sure a reference published by another
        // thread is seen with its contents complete.
        if (Volatile.Read(ref definitions) is { } ready)
        {
            return ready;
        }

        // The wait comes before the try, so a wait cancelled before the semaphore is taken never
        // reaches the Release below.
        await initializing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checks again under the semaphore: a caller that waited while another registered gets
            // the cached result. If PrepareDefinitionsAsync throws, the field stays null and the
            // next call tries again.
            return definitions ??= await provider.PrepareDefinitionsAsync(Definition, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released even when registration fails, so later callers are not blocked for good.
            initializing.Release();
        }
    }

    /// <summary>
    /// Text settings default to an empty string, which this maps to null; whitespace-only text
    /// still counts as set.
    /// </summary>
    private async Task<string?> TextAsync(string key, CancellationToken cancellationToken) =>
        (await GetAsync(cancellationToken).ConfigureAwait(false)).Get<string>(key) is { Length: > 0 } text ? text : null;

    /// <summary>
    /// Integer settings are read as long; callers cast or convert to the type they need.
    /// </summary>
    private async Task<long> NumberAsync(string key, CancellationToken cancellationToken) =>
        (await GetAsync(cancellationToken).ConfigureAwait(false)).Get<long>(key);

    /// <summary>
    /// ReadStorageDefaultAsync throws ArgumentException for keys outside its switch; every caller
    /// here passes a key it lists.
    /// </summary>
    private async Task<string> FolderAsync(string key, CancellationToken cancellationToken) =>
        await TextAsync(key, cancellationToken).ConfigureAwait(false) ?? await ReadStorageDefaultAsync(key, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Defaults are stored as JSON elements, so a fallback of 60 becomes the JSON number 60 and an
    /// empty array becomes [].
    /// </summary>
    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// User-scoped text, with an empty string as its default unless a fallback such as
    /// "information" is given.
    /// </summary>
    private static SettingDefinition Text(string key, string name, string fallback = "") => new(key, SettingValueType.String, SettingScope.User, Json(fallback), name, "");

    /// <summary>
    /// The unit is set through the initializer; it is the only helper that sets a unit.
    /// </summary>
    private static SettingDefinition Number(string key, long fallback, string name, SettingUnit unit) =>
        new(key, SettingValueType.Integer, SettingScope.User, Json(fallback), name, "") { Unit = unit };

    /// <summary>
    /// User-scoped boolean with the given default.
    /// </summary>
    private static SettingDefinition Flag(string key, bool fallback, string name) => new(key, SettingValueType.Boolean, SettingScope.User, Json(fallback), name, "");

    /// <summary>
    /// User-scoped string list whose default is an empty JSON array.
    /// </summary>
    private static SettingDefinition List(string key, string name) => new(key, SettingValueType.StringList, SettingScope.User, Json(Array.Empty<string>()), name, "");

    /// <summary>
    /// Structured settings default to an empty JSON object and hold keyed items, which
    /// ChangeUserItemAsync sets or removes one at a time.
    /// </summary>
    private static SettingDefinition Items(string key, string name) => new(key, SettingValueType.Structured, SettingScope.User, Json(new Dictionary<string, string>()), name, "");
}
