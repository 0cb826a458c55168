/*
 * Keeps the user-wide choice of candidate for each core role, loaded from the "plugins.core-roles"
 * structured setting into an immutable, revisioned snapshot that callers read without locking.
 * InitializeAsync loads the items once and subscribes to setting changes. RefreshAsync re-reads
 * after another writer's change, and SetAsync merges requested changes under an expected revision
 * and writes each changed role with a hash guard. One semaphore serialises loading, refreshing and
 * saving, and each new snapshot is published with a volatile write. Items that fail to parse or
 * resolve at first load are moved aside instead of failing the load, and Changed is raised only
 * after the semaphore is released.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.Text.Json;
using System.Text.Json.Nodes;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class CoreRolePreferences : IDisposable
{
    /// <summary>
    /// SaveAsync tries once; after one conflict it re-reads and tries a second time, and a second
    /// conflict fails the save.
    /// </summary>
    const int ConflictAttempts = 2;

    readonly Taldenix.Agent.Host.Core.Settings.CoreSettings settings;
    readonly ILogger logger;
    /// <summary>
    /// Single-slot gate around every load, refresh and save; the snapshot itself is read without
    /// it.
    /// </summary>
    readonly SemaphoreSlim writer = new(1, 1);
    /// <summary>
    /// Null until InitializeAsync; each update replaces the whole snapshot rather than changing it.
    /// </summary>
    CoreRolePreferenceSnapshot? current;
    /// <summary>
    /// Per role key, the hash of the item as last read or written, sent as the expected hash of the
    /// next write to that role; each read replaces the whole map.
    /// </summary>
    Dictionary<string, string> itemHashes = new(StringComparer.Ordinal);
    /// <summary>
    /// Values moved aside during the first load; entries are only ever added.
    /// </summary>
    ImmutableArray<PluginSetAsideValue> setAside = [];
    IChangeSubscription? settingsChanges;
    // The settings store tells its subscribers of a write before the write returns, so this
    // instance's own save reaches RefreshAsync while SetAsync holds the writer; SetAsync installs
    // what it saved itself.
    static readonly AsyncLocal<bool> Saving = new();
    bool disposed;
    internal CoreRolePolicies Policies { get; }
    internal event EventHandler? Changed;
    /// <summary>
    /// Lock-free read that yields null before initialization instead of throwing.
    /// </summary>
    internal CoreRolePreferenceSnapshot? CurrentOrNull => Volatile.Read(ref current);
    internal ImmutableArray<PluginSetAsideValue> SetAside => setAside;

    public CoreRolePreferences(Taldenix.Agent.Host.Core.Settings.CoreSettings settings, CoreRolePolicies policies, ILogger? logger = null)
    {
        this.settings = settings;
        Policies = policies;
        this.logger = (logger ?? Log.Logger).ForContext<CoreRolePreferences>();
    }

    internal CoreRolePreferenceSnapshot Current =>
        Volatile.Read(ref current) ?? throw new InvalidOperationException(
            "Initialize core role preferences before reading them.");

    /// <summary>
    /// Throws before initialization because it goes through Current.
    /// </summary>
    internal ImmutableArray<CoreRoleCandidate> Resolve() => Policies.Resolve(Current);

    /// <summary>
    /// Idempotent: a call after the first returns the installed snapshot without reading or
    /// subscribing again.
    /// </summary>
    internal async Task<CoreRolePreferenceSnapshot> InitializeAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (current is not null) return current;
            await settings.InitializeAsync(cancellationToken).ConfigureAwait(false);
            var preferences = await ReadSavedAsync(cancellationToken).ConfigureAwait(false);
            // A freshly loaded snapshot starts at revision 0.
            var loaded = new CoreRolePreferenceSnapshot(0, preferences);
            Volatile.Write(ref current, loaded);
            // The subscription is made while the gate is held, so a notification arriving now
            // waits on the gate and then finds current set.
            settingsChanges = await settings.SubscribeAsync(RefreshAsync, cancellationToken).ConfigureAwait(false);
            return loaded;
        }
        finally
        {
            writer.Release();
        }
    }

    async ValueTask RefreshAsync(PluginSettingChanged change, CancellationToken cancellationToken)
    {
        // Only a user-wide change of the core role setting is read again.
        if (change.Key != "plugins.core-roles" ||
            change.Context.ProjectId is not null || disposed || Saving.Value)
        {
            return;
        }

        try
        {
            // After Dispose the semaphore is disposed, so a late notification lands in the catch
            // and returns quietly.
            await writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        var changed = false;
        try
        {
            // Checked again after the wait, because Dispose may have run while this call was
            // waiting.
            if (disposed || !(current is { } previous))
            {return;}

            // Unlike ReadSavedAsync this read is strict: one malformed item throws, and the catch
            // below keeps the previous snapshot.
            var read = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // checked makes a revision overflow throw, which is logged like any other failed read.
            var candidate = new CoreRolePreferenceSnapshot(checked(previous.Revision + 1), read);
            Validate(candidate);
            // The change is validated as a whole before it takes the installed
            // revision: a choice against a role this version does not know must
            // not install a state Resolve then throws on.
            Policies.Resolve(candidate);
            // Both sides are ordered by role id, so an element-wise comparison finds a no-op
            // change; then the revision does not advance and no event fires.
            if (previous.Preferences.SequenceEqual(read)) { return; }

            Volatile.Write(ref current, candidate);
            changed = true;
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.Error(e, "The core role choices could not be read again from setting {SettingKey}; the choices already read stay",
                "plugins.core-roles");
        }
        finally
        {
            writer.Release();
        }

        // Notified outside the gate: a listener re-reads the choices, and that
        // read waits for this writer.
        if (changed) { Changed?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Optimistic update: the caller passes the revision it read, and a mismatch throws instead of
    /// overwriting.
    /// </summary>
    internal async Task<CoreRolePreferenceSnapshot> SetAsync(
        long expectedRevision,
        ImmutableArray<CoreRolePreference> changes,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Validation runs before the gate is taken, so duplicate roles, a negative revision or a
        // bad candidate fail without waiting.
        Validate(new CoreRolePreferenceSnapshot(expectedRevision, changes));
        foreach (var change in changes) { Policies.Get(change.RoleId); }
        CoreRolePreferenceSnapshot merged;
        await writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var previous = Current;
            if (previous.Revision != expectedRevision)
            {
                throw new InvalidOperationException("Core role preferences changed; read the current revision.");
            }

            // If every requested choice is already present exactly, the same snapshot comes back
            // with no save and no Changed event.
            if (changes.All(change => previous.Preferences.Contains(change))) { return previous; }

            // Requested choices override by role id, and roles not named keep their previous
            // choice. Ordinal ordering keeps the same order that reads produce.
            var combined = previous.Preferences.ToDictionary(preference => preference.RoleId, StringComparer.Ordinal);
            foreach (var change in changes) { combined[change.RoleId] = change; }
            var next = ImmutableCollectionsMarshal.AsImmutableArray(combined.Values
                .OrderBy(preference => preference.RoleId, StringComparer.Ordinal)
                .ToArray());
            if (previous.Preferences.SequenceEqual(next)) { return previous; }
            merged = new CoreRolePreferenceSnapshot(checked(previous.Revision + 1), next);
            // Resolved before anything is written, so a set the policies reject never reaches
            // settings.
            Policies.Resolve(merged);
            // After a conflict, SaveAsync can return preferences re-merged onto the re-read
            // values; the revision stays previous + 1.
            merged = await SaveAsync(previous, merged, changes, cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref current, merged);
        }
        finally
        {
            writer.Release();
        }

        // Raised once per installed revision, after the gate is released.
        Changed?.Invoke(this, EventArgs.Empty);
        return merged;
    }

    /// <summary>
    /// Example: if role X's bundled default equals the committed candidate, X is stored as Bundled
    /// with a null candidate; otherwise it is stored as Explicit with that candidate.
    /// </summary>
    internal async Task<CoreRolePreferenceSnapshot> RememberAsync(
        IEnumerable<CoreRoleCandidate> committed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(committed);
        // A restored binding can be the first thing that reads these choices.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // A committed candidate that is the role's bundled default is remembered
        // as the bundled choice; any other candidate is remembered explicitly.
        var selections = ImmutableCollectionsMarshal.AsImmutableArray(committed.Select(binding => Policies.Get(binding.RoleId).BundledDefault == binding.Candidate
                ? new CoreRolePreference(binding.RoleId, CoreRoleChoice.Bundled, null)
                : new CoreRolePreference(binding.RoleId, CoreRoleChoice.Explicit, binding.Candidate))
            .ToArray());
        // If another write installs between reading Current.Revision here and SetAsync taking the
        // gate, SetAsync throws the revision mismatch.
        return await SetAsync(Current.Revision, selections, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A candidate must be present exactly when the choice is Explicit; for example, Disabled with
    /// a candidate fails, and so does Explicit without one. Role ids must be non-blank and unique
    /// under ordinal comparison.
    /// </summary>
    static void Validate(CoreRolePreferenceSnapshot snapshot)
    {
        if (snapshot is null || snapshot.Revision < 0 || snapshot.Preferences.IsDefault)
        {
            throw new InvalidDataException("Invalid core role preferences.");
        }

        var roles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var preference in snapshot.Preferences)
        {
            if (preference is null || string.IsNullOrWhiteSpace(preference.RoleId) ||
                !roles.Add(preference.RoleId) || !Enum.IsDefined(preference.Choice) ||
                (preference.Choice == CoreRoleChoice.Explicit) == (preference.Candidate is null))
            {
                throw new InvalidDataException("Invalid or duplicate core role selection.");
            }

            if (preference.Candidate is { } key) { CoreRolePolicies.RequireCandidate(key); }
        }
    }

    /// <summary>
    /// Writes only the roles whose preference differs from previous. Writes that succeed before a
    /// conflict stay saved, and the re-read then shows them, so the next attempt skips them.
    /// </summary>
    async Task<CoreRolePreferenceSnapshot> SaveAsync(
        CoreRolePreferenceSnapshot previous,
        CoreRolePreferenceSnapshot next,
        ImmutableArray<CoreRolePreference> changes,
        CancellationToken cancellationToken)
    {
        // An AsyncLocal value set inside an async method does not flow back to its caller, so the
        // flag covers only this save's own flow.
        Saving.Value = true;
        for (var attempt = 1; ; attempt++)
        {
            var before = previous.Preferences.ToDictionary(item => item.RoleId, StringComparer.Ordinal);
            string? conflicted = null;
            try
            {
                foreach (var preference in next.Preferences)
                {
                    // The merge only adds or overrides roles and never removes one, so no
                    // deletions are written.
                    if (before.TryGetValue(preference.RoleId, out var prior) && prior == preference) { continue; }
                    // The hash of the value as last written is the guard against another
                    // writer having changed this role since then.
                    var result = await settings.ChangeUserItemAsync(
                            "plugins.core-roles",
                            preference.RoleId,
                            ToItem(preference),
                            itemHashes.GetValueOrDefault(preference.RoleId),
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (result.Status == StructuredChangeStatus.Conflict)
                    {
                        conflicted = preference.RoleId;
                        break;
                    }

                    // Any status other than Changed or Conflict ends the save with an exception;
                    // roles already written stay written.
                    if (result.Status != StructuredChangeStatus.Changed)
                    {
                        throw new InvalidOperationException($"The core role choice for '{preference.RoleId}' was not saved ({result.Status}): {result.Message}");
                    }

                    // Changed always comes with a hash here; it becomes the guard for the next
                    // write of this role.
                    itemHashes[preference.RoleId] = result.Hash!;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                logger.Error(e, "The core role choices could not be saved to setting {SettingKey}",
                    "plugins.core-roles");
                throw;
            }

            if (conflicted is null) { return next; }
            if (attempt == ConflictAttempts)
            {
                logger.Error(
                    "The core role choice for {RoleId} in setting {SettingKey} changed while it was saved, twice; the change is not saved",
                    conflicted, "plugins.core-roles");
                throw new InvalidOperationException(
                    "The core role choices changed in settings while they were saved, twice. Nothing more was saved.");
            }

            logger.Information(
                "The core role choice for {RoleId} changed in setting {SettingKey} since it was read; the choices are read again",
                conflicted, "plugins.core-roles");
            // The revision is kept and only the preferences are re-read. ReadAsync also refreshes
            // itemHashes, which gives the retry current guards.
            previous = new CoreRolePreferenceSnapshot(
                previous.Revision,
                await ReadAsync(cancellationToken).ConfigureAwait(false));
            var merged = previous.Preferences.ToDictionary(item => item.RoleId, StringComparer.Ordinal);
            foreach (var change in changes) { merged[change.RoleId] = change; }
            // The original changes go on top of the re-read values, so other roles take the other
            // writer's values.
            next = next with
            {
                Preferences = ImmutableCollectionsMarshal.AsImmutableArray(merged.Values
                    .OrderBy(preference => preference.RoleId, StringComparer.Ordinal)
                    .ToArray())
            };
            // Re-read data comes from outside, so it is validated and resolved again before the
            // next attempt.
            Validate(next);
            Policies.Resolve(next);
            conflicted = null;
        }
    }

    /// <summary>
    /// Tolerant first-load read. If reading fails, it returns no choices and clears the hashes.
    /// Otherwise each item is kept or set aside on its own.
    /// </summary>
    async Task<ImmutableArray<CoreRolePreference>> ReadSavedAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<StructuredItem> items;
        try
        {
            items = await settings.ReadUserItemsAsync(
                "plugins.core-roles", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            itemHashes = new Dictionary<string, string>(StringComparer.Ordinal);
            // The item moves happen only after a successful read, so nothing is moved aside on
            // this path.
            logger.Error(e, "The core role choices in setting {SettingKey} could not be read; every role follows its bundled default and the saved value is left where it is",
                "plugins.core-roles");
            return [];
        }

        var preferences = new List<CoreRolePreference>();
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        var setAside = new List<(StructuredItem Item, string Cause)>();
        // Items are taken in ordinal key order, which is also the order of the returned
        // preferences.
        foreach (var item in items.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            CoreRolePreference preference;
            try { preference = FromItem(item); }
            // Hand-edited or non-conforming data already in settings is set
            // aside rather than thrown on, so the bundled defaults keep serving
            // the roles it names.
            catch (Exception e) when (e is InvalidDataException or FormatException or ArgumentException or KeyNotFoundException or InvalidOperationException)
            {
                setAside.Add((item, ExceptionLogText.Cause(e)));
                continue;
            }

            // A choice outside what this version recognises is invalid data in
            // the same way one with the wrong shape is; it is checked together
            // with the choices already kept.
            try
            {
                // Each item is resolved together with those kept before it, so whether it is
                // accepted can depend on the earlier keys.
                Policies.Resolve(new CoreRolePreferenceSnapshot(0,
                    ImmutableCollectionsMarshal.AsImmutableArray<CoreRolePreference>([.. preferences, preference])));
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException)
            {
                setAside.Add((item, ExceptionLogText.Cause(e)));
                continue;
            }

            preferences.Add(preference);
            // Only kept items get a hash; a set-aside role's next write passes no expected hash.
            hashes[item.Key] = item.Hash;
        }

        itemHashes = hashes;
        // Hashes are installed first; then each set-aside item is moved in turn through the
        // settings and its result is appended to SetAside.
        foreach (var (item, cause) in setAside)
        {
            this.setAside = this.setAside.Add(await PluginSetAside.MoveAsync(
                settings, "plugins.core-roles", item.Key,
                item.Value, item.Hash, cause, logger, cancellationToken).ConfigureAwait(false));
        }

        return [.. preferences];
    }

    async Task<ImmutableArray<CoreRolePreference>> ReadAsync(CancellationToken cancellationToken)
    {
        var items = await settings.ReadUserItemsAsync(
            "plugins.core-roles", cancellationToken).ConfigureAwait(false);
        var preferences = ImmutableCollectionsMarshal.AsImmutableArray(items
            .Select(FromItem)
            .OrderBy(preference => preference.RoleId, StringComparer.Ordinal)
            .ToArray());
        // Hashes cover every item read, since any item that fails to parse has already thrown.
        itemHashes = items.ToDictionary(item => item.Key, item => item.Hash, StringComparer.Ordinal);
        return preferences;
    }

    /// <summary>
    /// Expects an object with a required "candidate" and an optional boolean "disabled".
    /// GetProperty and GetBoolean throw on a missing or mistyped value, and ReadSavedAsync catches
    /// those exception types.
    /// </summary>
    static CoreRolePreference FromItem(StructuredItem item)
    {
        if (item.Problem is { } problem)
        {
            throw new InvalidDataException($"The core role choice for '{item.Key}' is invalid: {problem}");
        }

        var candidate = item.Value.GetProperty("candidate");
        var disabled = item.Value.TryGetProperty("disabled", out var wrote) && wrote.GetBoolean();
        // A null candidate is Disabled when "disabled" is true and Bundled otherwise; a "disabled"
        // of false is the same as leaving it out.
        if (candidate.ValueKind == JsonValueKind.Null)
        {
            return new CoreRolePreference(item.Key,
                disabled ? CoreRoleChoice.Disabled : CoreRoleChoice.Bundled, null);
        }

        if (disabled)
        {
            throw new InvalidDataException(
                $"The core role choice for '{item.Key}' names a candidate and is disabled.");
        }

        return new CoreRolePreference(item.Key, CoreRoleChoice.Explicit,
            PluginCatalogIntent.ParseKeyText(candidate.GetString()));
    }

    /// <summary>
    /// Inverse of FromItem: only Disabled writes "disabled", and Bundled falls to the default arm.
    /// </summary>
    static JsonElement ToItem(CoreRolePreference preference) => preference.Choice switch
    {
        CoreRoleChoice.Explicit => JsonSerializer.SerializeToElement(
            new JsonObject { ["candidate"] = PluginCatalogIntent.KeyText(preference.Candidate!) }),
        CoreRoleChoice.Disabled => JsonSerializer.SerializeToElement(
            new JsonObject { ["candidate"] = null, ["disabled"] = true }),
        _ => JsonSerializer.SerializeToElement(
            new JsonObject { ["candidate"] = null }),
    };

    public void Dispose()
    {
        disposed = true;
        // The subscription's disposal is started but not awaited.
        _ = settingsChanges?.DisposeAsync().AsTask();
        writer.Dispose();
    }
}
