/*
 * Exposes the host's administration functions to a plugin generation: plugins and core roles,
 * settings and secrets, accounts and the auth server, connections, host upgrades, profiles,
 * themes, permission rules and tool sources. Nearly every public member first calls Enter, which
 * passes the administration gate and opens a PluginOwnedOperation on the generation. It then
 * resolves a host service through Get, delegates to it with the operation's token, and maps the
 * result into the plugin-facing view records. Watches are registered through PluginSubscription
 * against the same generation. Turning a plugin on or off and changing its version go through
 * SwitchAsync, which detaches the change when it would reload this generation. Install requests
 * share one WaitingPluginInstalls list that is created at construction and drained through
 * DropLost.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Core.Updates;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Holds no per-call state. Services are resolved when each call runs, and the only object it
/// builds itself is the waiting-install list.
/// </summary>
internal sealed class PluginHostAdministration : IHostAdministration
{
    /// <summary>
    /// Every dependency is resolved from this provider at call time through Get. ProjectsAsync is
    /// the one place that asks for an optional service and tolerates its absence.
    /// </summary>
    private readonly IServiceProvider hostServices;
    /// <summary>
    /// Each operation, subscription and switch check is made against this generation. It also
    /// supplies the logger used for detached failures and dropped installs.
    /// </summary>
    private readonly PluginGenerationLifetime generation;
    /// <summary>
    /// Checked by Enter and by HostInstallActionName before any work starts. If Require throws, no
    /// service is resolved and nothing is delegated.
    /// </summary>
    private readonly PluginAdministrationGate administration;
    /// <summary>
    /// Created once for this instance and passed to every PluginInstalls that Installs() builds.
    /// Installs started by one call and released or dropped by a later call therefore see the same
    /// list, even though PluginInstalls itself is rebuilt each time.
    /// </summary>
    private readonly WaitingPluginInstalls waiting;

    public PluginHostAdministration(
        IServiceProvider hostServices, PluginGenerationLifetime generation, PluginAdministrationGate administration)
    {
        this.hostServices = hostServices;
        this.generation = generation;
        this.administration = administration;
        // DropLost is the callback for installs the list gives up on, and the list is tied to the
        // generation's lifetime.
        waiting = new(DropLost, generation.Lifetime);
    }

    /// <summary>
    /// Sends one full snapshot first, then a fresh snapshot on each change. The ready gate below
    /// makes sure the first snapshot always arrives before any change.
    /// </summary>
    public async ValueTask<IAsyncDisposable> WatchAuthServerAsync(
        Func<AuthServerSnapshot, CancellationToken, ValueTask> changed, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Checked after Enter, so a closed gate is reported before a null callback.
        ArgumentNullException.ThrowIfNull(changed);

        // Resolved once, so the subscription, the change handler and the returned watch all talk
        // to the same manager instance.
        var owner = Get<OAuth.AuthServerAccountManager>();

        // PluginSubscription calls this with its own wrapped callback and token. The handle it
        // returns is what stops the watch.
        async ValueTask<IAsyncDisposable> Subscribe(
            Func<AuthServerSnapshot, CancellationToken, ValueTask> callback, CancellationToken token)
        {
            // Holds change notifications back until the first snapshot has been delivered.
            // RunContinuationsAsynchronously keeps SetResult from running queued change handlers
            // inline on this thread.
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The subscription is taken before the first snapshot is read. A change that lands in
            // between is queued behind ready instead of being lost.
            var subscription = await owner.SubscribeChangesAsync(
                async changeToken =>
                {
                    // A change that arrives early waits here. If the first snapshot fails,
                    // TrySetCanceled makes this wait throw, so the queued handler ends instead of
                    // hanging.
                    await ready.Task.WaitAsync(changeToken).ConfigureAwait(false);
                    // Reads owner.View at delivery time rather than capturing it, so each
                    // notification reports the state as it is now, not the state when the change
                    // fired.
                    await callback(AuthServer(owner.View), changeToken).ConfigureAwait(false);
                },
                token).ConfigureAwait(false);
            try
            {
                // The first snapshot goes out before any change is let through.
                await callback(AuthServer(owner.View), token).ConfigureAwait(false);
                // Open is reached only after the first snapshot succeeded. The catch path never
                // calls CloseAsync, and AuthServerWatch pairs this Open with exactly one
                // CloseAsync.
                owner.Open();
                // Releases any change handlers that queued while the first snapshot was going out.
                ready.SetResult();
                // Disposing this handle unsubscribes first and then closes the manager, in that
                // order.
                return new AuthServerWatch(owner, subscription);
            }
            catch
            {
                // A refused first snapshot, or a cancelled one, closes rather than strands.
                ready.TrySetCanceled(token);
                // Removes the listener before rethrowing, so a failed watch leaves no subscription
                // behind on the manager.
                await subscription.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        // The two names label this subscription, and the generation ties its life to this plugin
        // generation. The operation token governs only the subscribe step.
        return await PluginSubscription<AuthServerSnapshot>.SubscribeAsync(
            generation, "Administration.AuthServer", nameof(OAuth.AuthServerAccountManager), Subscribe, changed,
            operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// One-shot read: waits until the manager's view has either an error or a finished broker load,
    /// then returns that snapshot.
    /// </summary>
    public async Task<AuthServerSnapshot> ReadAuthServerAsync(CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var owner = Get<OAuth.AuthServerAccountManager>();
        // The first view that qualifies sets the result. TrySetResult ignores any later qualifying
        // views that arrive from the subscription.
        var loaded = new TaskCompletionSource<AuthServerSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);

        // A view settles the read when it has an error, or when it has a broker and is no longer
        // loading. For example, broker set and Loading true keeps waiting; an error with Loading
        // true settles at once.
        void Row(OAuth.AuthServerView viewing)
        {
            if (viewing.Error is not null || (viewing.Broker is not null && !viewing.Loading))
            {
                loaded.TrySetResult(AuthServer(viewing));
            }
        }

        // Subscribing before Open means any change that Open triggers is heard by Row.
        var subscription = await owner.SubscribeChangesAsync(
            changeToken =>
            {
                Row(owner.View);
                return ValueTask.CompletedTask;
            },
            operation.Token).ConfigureAwait(false);
        try
        {
            // Open is balanced by the CloseAsync in the inner finally, whether the read settles,
            // throws or is cancelled.
            owner.Open();
            try
            {
                // After the subscription: a change between the first view and the subscription is
                // now in the inbox, so the read settles rather than hanging on a change that came.
                Row(owner.View);
                // Waits until a view qualifies or the operation token is cancelled. Cancellation
                // throws here, and both finally blocks still run.
                return await loaded.Task.WaitAsync(operation.Token).ConfigureAwait(false);
            }
            finally
            {
                // The manager is closed before the subscription is disposed, the reverse of how
                // they were set up.
                await owner.CloseAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The action name is matched case-insensitively. expectedRevision is passed to the manager so
    /// it can detect an account that changed since it was read.
    /// </summary>
    public async Task<string> ActOnAuthServerAccountAsync(
        string accountId, string action, long expectedRevision, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Enum.TryParse also accepts numeric strings such as "42" and yields undefined values.
        // IsDefined rejects those, so only named actions get through.
        if (!Enum.TryParse<OAuth.AuthServerAction>(action, ignoreCase: true, out var parsed) ||
            !Enum.IsDefined(parsed))
        {
            throw new ArgumentException($"'{action}' is not an auth-server action.", nameof(action));
        }

        // Returns whatever string ActAsync produces, unchanged.
        return await Get<OAuth.AuthServerAccountManager>().ActAsync(
            accountId, parsed, expectedRevision, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the plugin's accounts, optionally narrowed by project, and maps each row through
    /// Accounts.
    /// </summary>
    public async Task<IReadOnlyList<PluginAccountView>> ReadPluginAccountsAsync(
        string pluginId, Guid? projectId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var rows = await Get<OAuth.OAuthAccounts>()
            .ListAsync(pluginId, projectId, operation.Token).ConfigureAwait(false);
        return Accounts(rows);
    }

    public async ValueTask<IAsyncDisposable> WatchPluginAccountsAsync(
        string pluginId, Guid? projectId,
        Func<IReadOnlyList<PluginAccountView>, CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        ArgumentNullException.ThrowIfNull(changed);

        var owner = Get<OAuth.OAuthAccounts>();
        // The manager subscription is keyed by pluginId alone. Each change re-lists with the
        // project filter, so the callback always gets the whole current list rather than a delta.
        return await PluginSubscription<IReadOnlyList<PluginAccountView>>.SubscribeAsync(
            generation, "Administration.PluginAccounts", nameof(OAuth.OAuthAccounts),
            (callback, token) => owner.SubscribeAsync(
                pluginId,
                async changeToken =>
                {
                    // Uses the change token, so a cancelled delivery stops the re-list as well as
                    // the callback.
                    var rows = await owner.ListAsync(pluginId, projectId, changeToken).ConfigureAwait(false);
                    await callback(Accounts(rows), changeToken).ConfigureAwait(false);
                },
                token),
            changed, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The presenter is passed through to SignInAsync, which receives the operation token rather
    /// than the caller's.
    /// </summary>
    public async Task SignInPluginAccountAsync(
        string pluginId, string key, Guid? projectId, IAuthorizationPresenter presenter,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Validated after the gate, like the other argument checks in methods that enter first.
        ArgumentNullException.ThrowIfNull(presenter);
        await Get<OAuth.OAuthAccounts>().SignInAsync(pluginId, key, projectId, presenter, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task SignOutPluginAccountAsync(
        string pluginId, string key, Guid? projectId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        await Get<OAuth.OAuthAccounts>().SignOutAsync(pluginId, key, projectId, operation.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Maps each account status to its view. Any scope other than User or Project, including
    /// unnamed values, is reported as "user-and-project". Both operation states are sent as their
    /// ToString text.
    /// </summary>
    private static IReadOnlyList<PluginAccountView> Accounts(ImmutableArray<OAuth.OAuthAccountStatus> accounts)
        => accounts
            .Select(account => new PluginAccountView(
                account.Account.Key,
                account.Account.DisplayName,
                account.Account.Provider,
                account.Account.Scope switch
                {
                    SettingScope.User => "user",
                    SettingScope.Project => "project",
                    _ => "user-and-project",
                },
                account.Account.Group,
                account.UserSignedInAt,
                account.ProjectSignedInAt,
                account.UserOperation.ToString(),
                account.ProjectOperation.ToString()))
            .ToArray();

    /// <summary>
    /// The broker is sent as its absolute URI string, or null when absent. Busy entries are sorted
    /// ordinally, so {"b","a"} becomes ["a","b"] and two equal views give equal snapshots.
    /// </summary>
    private static AuthServerSnapshot AuthServer(OAuth.AuthServerView view)
    {
        var accounts = view.Accounts
            .Select(account => new AuthServerAccount(account.AccountId, account.Provider, account.Label,
                account.Status.ToString(), account.Administrator, account.Revision, account.CreatedAt))
            .ToArray();
        return new AuthServerSnapshot(
            view.Broker?.AbsoluteUri, accounts, view.Loading, view.Error,
            view.Busy.Order(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// The handle returned by a successful auth-server watch. It owns one subscription and one Open
    /// on the manager.
    /// </summary>
    private sealed class AuthServerWatch(
        OAuth.AuthServerAccountManager owner, IAsyncDisposable subscription) : IAsyncDisposable
    {
        /// <summary>
        /// 0 until the first dispose, then 1.
        /// </summary>
        private int disposed;

        public async ValueTask DisposeAsync()
        {
            // Only the first caller sees 0 and continues. Repeated or concurrent disposals return
            // at once, so CloseAsync runs once per Open.
            if (Interlocked.Exchange(ref disposed, 1) != 0) { return; }
            // Unsubscribes before closing, so no change handler is still registered when the
            // manager closes.
            await subscription.DisposeAsync().ConfigureAwait(false);
            await owner.CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists entrypoint families and core-role providers together, sorted by plugin id in ordinal
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<AdminPlugin>> ReadPluginsAsync(CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var catalog = await Get<IPluginManager>().ReadCatalogAsync(operation.Token).ConfigureAwait(false);
        // The version comes from the running generation's candidate, else the selected candidate,
        // else an empty string when neither exists.
        var entrypoints = catalog.Families.Select(family => new AdminPlugin(
            family.PluginId, PluginFamilyName.Of(family),
            (family.ActiveGeneration?.Candidate ?? family.SelectedCandidate)?.Version ?? string.Empty,
            family.RequestedEnabled, Core: false));
        // A role-only provider has no entrypoint family; it is listed from its core role so it
        // is shown and can be turned off.
        var providers = catalog.CoreRoles is { IsDefault: false } roles
            ? roles.Where(role => (role.Running?.Candidate ?? role.Selected ?? role.BundledDefault) is not null)
                .Select(role =>
                {
                    // The same fallback chain as the Where filter above, so a provider is always
                    // found for the roles that remain.
                    var provider = role.Running?.Candidate ?? role.Selected ?? role.BundledDefault!;
                    // Uses the display name of the role candidate that equals the provider,
                    // falling back to the plugin id.
                    var name = role.Candidates.FirstOrDefault(candidate => candidate.Candidate == provider)
                        ?.DisplayName ?? provider.PluginId;
                    // A provider row counts as enabled only when the role has a running instance.
                    // Core marks it as not switchable through SetPluginEnabledAsync.
                    return new AdminPlugin(provider.PluginId, name, provider.Version,
                        Enabled: role.Running is not null, Core: true);
                })
            : Array.Empty<AdminPlugin>();
        // Concat keeps both rows if one id appears as a family and as a role provider. The ordinal
        // sort puts such rows next to each other.
        return entrypoints.Concat(providers).OrderBy(plugin => plugin.PluginId, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// pluginId is checked before the gate, unlike most methods.
    /// </summary>
    public async Task SetPluginEnabledAsync(string pluginId, bool enabled, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var plugins = Get<IPluginManager>();
        var catalog = await plugins.ReadCatalogAsync(operation.Token).ConfigureAwait(false);

        // Exact, case-sensitive match on the family id.
        var family = catalog.Families.FirstOrDefault(item => item.PluginId == pluginId);
        if (family is null)
        {
            // When no family matches, IsCore decides whether the id is a core role candidate,
            // which cannot be switched, or simply unknown.
            throw new InvalidOperationException(IsCore(catalog, pluginId)
                ? $"{pluginId} is a core plugin; it cannot be turned on or off."
                : $"No plugin has the id {pluginId}.");
        }

        // Off has one shape; on reuses the selection the family turns on with.
        var selection = enabled
            ? PluginTurnOn.SelectionFor(family)
              ?? throw new InvalidOperationException($"{PluginFamilyName.Of(family)} has no installed version to turn on.")
            : null;

        // A null selection means turning off. The "on" or "off" text appears only in the log line
        // if a detached change fails.
        await SwitchAsync(pluginId, enabled ? "on" : "off", selection is null
            ? token => plugins.DisableAsync(pluginId, token)
            : token => plugins.EnableAsync(pluginId, selection, token), operation.Token).ConfigureAwait(false);
    }

    // When the switch reloads this generation, the change runs detached from the caller's token,
    // so a caller that stops waiting cannot revoke the accepted change; a failure is logged.
    private async Task SwitchAsync(
        string pluginId, string target, Func<CancellationToken, Task> change, CancellationToken cancellationToken)
    {
        // If this switch would not reload the calling generation, the change is awaited with the
        // caller's token and any exception reaches the caller.
        if (!Get<PluginGenerationRegistry>().Reloads(generation, pluginId))
        {
            await change(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Otherwise the change is handed off and this method returns without waiting. The caller
        // learns nothing of its outcome.
        PluginDetachedWork.Run(async () =>
        {
            try
            {
                // Runs with no token, so nothing on the caller's side can cancel the change once
                // it has been accepted.
                await change(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, with the plugin id and the target
                // state.
                generation.Logger.Warning("The accepted switch of {PluginId} to {State} failed ({ErrorType})",
                    pluginId, target, ex.GetType().Name);
            }
            return true;
        });
    }

    /// <summary>
    /// Builds the settings pages. Core pages are filled from fixed key groups; other pages are
    /// filled from the plugin section that claims the page. Values are read for the user scope and
    /// for every known project.
    /// </summary>
    public async Task<IReadOnlyList<AdminSettingsPage>> ReadSettingsAsync(CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Empty when no settings roster is available. In that case only user-scope values are
        // shown.
        var projects = await ProjectsAsync(operation.Token).ConfigureAwait(false);
        var secrets = Get<DeclaredSecrets>();
        var publication = await Get<PluginPublicationState>().GetSnapshotAsync(
            operation.Token).ConfigureAwait(false);
        var prepared = await Get<ISettingsProvider>().ReadSectionsAsync(operation.Token).ConfigureAwait(false);
        // The broker account's Administrator flag and about: true are passed to the layout, which
        // decides which pages exist.
        var sections = await SettingsLayout.BuildAsync(publication, prepared, secrets,
            (await Get<OAuth.BrokerAccount>().GetViewAsync(operation.Token).ConfigureAwait(false)).Administrator,
            about: true, operation.Token).ConfigureAwait(false);
        var plugins = new Dictionary<string, PreparedSettings>(StringComparer.Ordinal);
        // Maps each non-core section to the page id it belongs on; a section with no page is
        // dropped. If two sections claim the same page, the one assigned last is kept.
        foreach (var section in prepared.Where(section => section.Definition.PluginId != "agent-ds.core"))
        {
            if (SettingsLayout.ForPlugin(sections, publication, section.Definition.PluginId) is { } owner)
            {
                plugins[owner] = section;
            }
        }
        // The core section is found by its fixed owner id. Its values are read once and then
        // shared by every core page.
        var core = prepared.FirstOrDefault(section => section.Definition.PluginId == "agent-ds.core");
        var coreValues = core is null ? null : await ValuesAsync(core, projects, operation.Token).ConfigureAwait(false);

        var pages = new List<AdminSettingsPage>();
        foreach (var section in sections)
        {
            var groups = new List<AdminSettingsGroup>();
            // Core pages take settings only from the key lists in CoreGroupsFor. A key with no
            // matching core definition is skipped silently.
            if (section.Group == SettingsGroup.Taldenix && core is not null && coreValues is not null)
            {
                foreach (var group in SettingsLayout.CoreGroupsFor(section.Id))
                {
                    var settings = new List<AdminSetting>();
                    foreach (var key in group.Keys)
                    {
                        var setting = core.Definition.Settings.FirstOrDefault(item => item.Key == key);
                        if (setting is not null)
                        {
                            settings.Add(await SettingAsync(core.Values, setting, coreValues,
                                operation.Token).ConfigureAwait(false));
                        }
                    }
                    // Core groups carry no secrets.
                    groups.Add(new AdminSettingsGroup("agent-ds.core", group.Title, settings, []));
                }
            }
            else if (plugins.TryGetValue(section.Id, out var plugin))
            {
                // A page that no plugin section claims and that is not a core page gets no groups.
                groups.AddRange(await PluginGroupsAsync(plugin, secrets, projects, operation.Token)
                    .ConfigureAwait(false));
            }

            // The fixed ids "plugins" and "models" mark the pages that also list plugins and
            // connections.
            pages.Add(new AdminSettingsPage(
                section.Id, section.Label, SettingsLayout.GroupLabel(section.Group), section.Parent,
                ListsPlugins: section.Id == "plugins",
                ListsConnections: section.Id == "models",
                groups.Where(group => group.Settings.Count > 0 || group.Secrets.Count > 0).ToArray()));
        }

        return pages;
    }

    /// <summary>
    /// Reads the full value set for the chosen scope, changes one key in it, and saves the whole
    /// set back.
    /// </summary>
    public async Task SetSettingAsync(
        string ownerId, Guid? projectId, string settingKey, JsonElement value,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var section = await SectionAsync(ownerId, operation.Token).ConfigureAwait(false);
        // A null projectId means the user scope.
        var values = await section.Values.GetAsync(Context(projectId), operation.Token).ConfigureAwait(false);
        try
        {
            // Change applies the single key to the value set read above; the whole set is then
            // saved.
            values.Change(settingKey, value);
            await section.Values.SaveAsync(values, operation.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or JsonException)
        {
            // Rejections from Change or SaveAsync are reported as an argument error on value, with
            // the original exception kept as the inner exception.
            throw new ArgumentException(ex.Message, nameof(value), ex);
        }
    }

    /// <summary>
    /// Changes one item of a structured list at a given origin. expectedHash lets the store refuse
    /// a change based on a stale read.
    /// </summary>
    public async Task<string> SetSettingItemAsync(
        string ownerId, Guid? projectId, string settingKey, string originKind, string originSourceId,
        string itemKey, JsonElement? value, string? expectedHash,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Parsed case-insensitively; IsDefined rejects numeric strings that TryParse would accept.
        if (!Enum.TryParse<StructuredOriginKind>(originKind, ignoreCase: true, out var kind) ||
            !Enum.IsDefined(kind))
        {
            throw new ArgumentException($"'{originKind}' is not a structured setting origin.", nameof(originKind));
        }

        var section = await SectionAsync(ownerId, operation.Token).ConfigureAwait(false);
        var result = await section.Values.ChangeStructuredAsync(new StructuredChange(
            settingKey, Context(projectId), new StructuredOrigin(kind, originSourceId), itemKey, value,
            expectedHash), operation.Token).ConfigureAwait(false);
        // A change returns the new hash, or an empty string when none is given. A conflict blames
        // expectedHash, and any other status blames value, using the store's message when one is
        // present.
        return result.Status switch
        {
            StructuredChangeStatus.Changed => result.Hash ?? string.Empty,
            StructuredChangeStatus.Conflict => throw new ArgumentException(
                "The setting changed. Read it again.", nameof(expectedHash)),
            _ => throw new ArgumentException(result.Message ?? $"The change was refused ({result.Status}).",
                nameof(value)),
        };
    }

    public async Task<IReadOnlyList<string>> ReadWorkspaceRepositoriesAsync(
        Guid projectId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Passes straight through to the core settings for that project.
        return await Get<CoreSettings>().ReadWorkspaceRepositoriesAsync(projectId, operation.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously. The argument checks come before the gate, and the operation is disposed
    /// before the already-finished task is returned.
    /// </summary>
    public Task<IReadOnlyList<WorkspaceRepositoryCheck>> CheckWorkspaceRepositoriesAsync(
        IReadOnlyList<string> entries, IReadOnlyList<string> folders,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(folders);
        using var _ = Enter(cancellationToken);
        // Each entry is checked against the given folders, and the entry, repository, base and any
        // problem text are copied into the result.
        return Task.FromResult<IReadOnlyList<WorkspaceRepositoryCheck>>(
            WorkspaceRepositories.Read(entries, folders)
                .Select(entry => new WorkspaceRepositoryCheck(
                    entry.Entry, entry.Repository, entry.Base, entry.Problem))
                .ToArray());
    }

    public async Task SaveWorkspaceRepositoriesAsync(
        Guid projectId, IReadOnlyList<string> entries, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        await Get<CoreSettings>().SaveWorkspaceRepositoriesAsync(projectId, entries, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task SetSecretAsync(
        string ownerId, string secretKey, string? value, CancellationToken cancellationToken = default)
    {
        // Both ids are checked before the gate, so blank ids fail without touching it.
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(secretKey);
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var secrets = Get<DeclaredSecrets>();
        // Only null deletes. An empty string is saved as a value.
        if (value is null) { await secrets.DeleteAsync(ownerId, secretKey, operation.Token).ConfigureAwait(false); }
        else { await secrets.SaveAsync(ownerId, secretKey, value, operation.Token).ConfigureAwait(false); }
    }

    public async Task<IReadOnlyList<ConnectionProviderView>> ListConnectionProvidersAsync(
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // The connection methods from here to RemoveConnectionAsync pass through to core inference
        // unchanged, adding only the gate and the operation token.
        return await Get<ICoreInference>().ListProvidersAsync(operation.Token).ConfigureAwait(false);
    }

    public async Task<ConnectionDraftView> OpenConnectionDraftAsync(
        string providerId, string? connectionId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        return await Get<ICoreInference>().OpenDraftAsync(providerId, connectionId, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<ConnectionDraftView> ReadConnectionDraftAsync(
        Guid draftId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        return await Get<ICoreInference>().ReadDraftAsync(draftId, operation.Token).ConfigureAwait(false);
    }

    public async Task<ConnectionDraftView> SetConnectionDraftFieldAsync(
        Guid draftId, ConnectionFieldValue value, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        return await Get<ICoreInference>().SetDraftFieldAsync(draftId, value, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<ConnectionDraftView> RunConnectionDraftActionAsync(
        Guid draftId, string actionId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        return await Get<ICoreInference>().RunDraftActionAsync(draftId, actionId, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<string> SaveConnectionDraftAsync(
        Guid draftId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        return await Get<ICoreInference>().SaveDraftAsync(draftId, operation.Token).ConfigureAwait(false);
    }

    public async Task CloseConnectionDraftAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        await Get<ICoreInference>().CloseDraftAsync(draftId, operation.Token).ConfigureAwait(false);
    }

    public async Task RemoveConnectionAsync(
        string connectionId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        await Get<ICoreInference>().RemoveConnectionAsync(connectionId, operation.Token).ConfigureAwait(false);
    }

    public string HostInstallActionName
    {
        get
        {
            // A synchronous property, so it checks the gate directly instead of opening an
            // operation.
            administration.Require();
            return Get<IHostUpgradePlatform>().InstallActionName;
        }
    }

    /// <summary>
    /// The candidate path is wrapped in a HostUpgradeRequest and queued for the given session.
    /// updateId is passed along as given.
    /// </summary>
    public async Task<HostUpgradeReceipt> QueueRemoteHostInstallAsync(
        Guid sessionId, string candidatePath, string? updateId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        return await Get<HostUpgradeCoordinator>().QueueForSessionAsync(
            sessionId, new HostUpgradeRequest(candidatePath), updateId, operation.Token).ConfigureAwait(false);
    }

    public async Task<HostInstallStatus> ReadHostInstallAsync(CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Version, build and operating system come from the running application, not from the
        // upgrade record.
        var application = HostDiagnostics.Application(hostServices);
        // Only the latest record is considered. It is shown only when Describes accepts it, and
        // its rollback notice is looked up by the record id.
        var record = await Get<HostUpgradeCoordinator>().ReadLatestAsync(operation.Token).ConfigureAwait(false);
        return new HostInstallStatus(application.Version, application.Build, application.OperatingSystem,
            record is null || !Describes(record, application.Version)
                ? null
                : Outcome(record, Get<HostRollbackNotice>().Read(record.Id)));
    }

    // A recorded version below the running build describes an attempt older than this build
    // and is not shown. An unparsable version is shown rather than dropped, since a silently
    // empty result box is the worse failure.
    internal static bool Describes(HostUpgradeRecord record, string runningVersion)
        => !Version.TryParse(record.Version, out var recorded) || !Version.TryParse(runningVersion, out var running)
            || recorded >= running;

    public async Task PackInstalledHostAsync(string archivePath, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Delegates packing to the host upgrade platform.
        await Get<IHostUpgradePlatform>().PackAsync(archivePath, operation.Token).ConfigureAwait(false);
    }

    public async Task UnpackHostAsync(
        string archivePath, string bundlePath, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Delegates unpacking to the host upgrade platform.
        await Get<IHostUpgradePlatform>().UnpackAsync(archivePath, bundlePath, operation.Token)
            .ConfigureAwait(false);
    }

    // The one place a record becomes what a plugin's result box names. The identifier is the
    // correlation id the install request returned; a row without one names itself by its own
    // identifier rather than leaving the field empty.
    internal static HostInstallOutcome Outcome(HostUpgradeRecord record, HostRollback? rollback)
        => new(record.UpdateId ?? record.Id.ToString("D"), record.State switch
            {
                HostUpgradeState.Started => "updated",
                HostUpgradeState.Failed => "failed",
                HostUpgradeState.RolledBack => "rolledBack",
                _ => "pending",
            }, record.Version,
            record.State == HostUpgradeState.RolledBack ? rollback?.Reason ?? record.CheckFailure
                : record.State == HostUpgradeState.Failed ? record.CheckFailure ?? record.Error?.Message : null,
            record.State == HostUpgradeState.RolledBack ? rollback?.LogPath : null);

    /// <summary>
    /// The gate is checked before the operation exists. A refused call therefore leaves nothing to
    /// dispose, and the caller's using covers only operations that were actually opened.
    /// </summary>
    private PluginOwnedOperation Enter(CancellationToken cancellationToken)
    {
        administration.Require();
        // Each delegated call receives this operation's Token rather than the caller's token.
        return new PluginOwnedOperation(generation, cancellationToken);
    }

    /// <summary>
    /// Resolved per call. GetRequiredService throws when the service is not registered.
    /// </summary>
    private T Get<T>() where T : notnull => hostServices.GetRequiredService<T>();

    /// <summary>
    /// Lists the known projects, or none when SettingsLocations or its roster is absent.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> ProjectsAsync(CancellationToken cancellationToken)
    {
        // GetService, unlike Get, returns null when the service is missing, so no roster simply
        // means no projects.
        var roster = hostServices.GetService<SettingsLocations>()?.Roster;
        return roster is null
            ? Array.Empty<Guid>()
            : await roster.ListProjectsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the settings section by exact owner id. A plugin that is off has no section, so a
    /// write to it fails as an argument error.
    /// </summary>
    private async Task<PreparedSettings> SectionAsync(string ownerId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        return (await Get<ISettingsProvider>().ReadSectionsAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(section => section.Definition.PluginId == ownerId)
            ?? throw new ArgumentException(
                $"No settings section has the owner {ownerId}. A plugin that is off has none.", nameof(ownerId));
    }

    /// <summary>
    /// Group order is: ungrouped settings with no title and no secrets, then one group per distinct
    /// named settings group with its settings and secrets, then a "Secrets" group holding the
    /// ungrouped secrets.
    /// </summary>
    private static async Task<IReadOnlyList<AdminSettingsGroup>> PluginGroupsAsync(
        PreparedSettings section, DeclaredSecrets secrets, IReadOnlyList<Guid> projects,
        CancellationToken cancellationToken)
    {
        // The section's plugin id is the owner of every group built here and the key used for
        // secret lookups.
        var owner = section.Definition.PluginId;
        // Values for the user and for each project are read once and shared by every setting in
        // this section.
        var values = await ValuesAsync(section, projects, cancellationToken).ConfigureAwait(false);
        var declared = await secrets.ListAsync(owner, cancellationToken).ConfigureAwait(false);
        var groups = new List<AdminSettingsGroup>(1)
        {
            new(owner, null,
                await SettingsAsync(null).ConfigureAwait(false), [])
        };
        // Named groups come only from settings definitions. OfType drops the null group, which was
        // already handled above.
        foreach (var group in section.Definition.Settings.Select(setting => setting.Group)
                     .OfType<string>().Distinct(StringComparer.Ordinal))
        {
            groups.Add(new AdminSettingsGroup(owner, group,
                await SettingsAsync(group).ConfigureAwait(false), await SecretsAsync(group).ConfigureAwait(false)));
        }

        // The final group carries no settings, only the ungrouped secrets.
        groups.Add(new AdminSettingsGroup(owner, "Secrets", [], await SecretsAsync(null).ConfigureAwait(false)));
        return groups;

        // Group equality is exact, and null matches only settings with no group.
        async Task<List<AdminSetting>> SettingsAsync(string? group)
        {
            var settings = new List<AdminSetting>();
            foreach (var definition in section.Definition.Settings.Where(setting => setting.Group == group))
            {
                settings.Add(await SettingAsync(section.Values, definition, values, cancellationToken)
                    .ConfigureAwait(false));
            }

            return settings;
        }

        async Task<List<AdminSecret>> SecretsAsync(string? group)
        {
            var shown = new List<AdminSecret>();
            // Group equality is exact, so null selects the secrets that have no group.
            foreach (var secret in declared.Where(secret => secret.Group == group))
            {
                // Each secret is read only to learn whether it has a value. The value itself never
                // leaves this method; AdminSecret receives just a presence flag.
                var value = await secrets.ReadAsync(owner, secret.Key, cancellationToken).ConfigureAwait(false);
                shown.Add(new AdminSecret(secret.Key, secret.DisplayName, value is not null));
            }

            return shown;
        }
    }

    /// <summary>
    /// The values of one settings section for the user scope and for each project, keyed by project
    /// id.
    /// </summary>
    private sealed record ScopedValues(
        PluginSettingValues User,
        IReadOnlyDictionary<Guid, PluginSettingValues> Projects);

    /// <summary>
    /// Makes one read for the user plus one per project, one after another. For example, three
    /// projects cost four reads.
    /// </summary>
    private static async Task<ScopedValues> ValuesAsync(
        PreparedSettings section, IReadOnlyList<Guid> projects, CancellationToken cancellationToken)
    {
        // The user-scope values are read first.
        var user = await section.Values.GetAsync(SettingsContext.User, cancellationToken)
            .ConfigureAwait(false);
        var own = new Dictionary<Guid, PluginSettingValues>();
        foreach (var projectId in projects)
        {
            own[projectId] = await section.Values.GetAsync(SettingsContext.ForProject(projectId),
                    cancellationToken).ConfigureAwait(false);
        }

        return new ScopedValues(user, own);
    }

    private static async Task<AdminSetting> SettingAsync(
        IHostSettings values, SettingDefinition definition, ScopedValues scopes, CancellationToken cancellationToken)
    {
        // The user and project values are used for plain settings. Structured lists are read fresh
        // through values instead.
        var (user, projects) = scopes;
        // Structured lists are reported as origins with items and no plain values. Plain settings
        // are reported as values with no origins.
        if (definition.Type == SettingValueType.StructuredList)
        {
            var origins = new List<AdminStructuredOrigin>();
            // Any scope other than Project includes the user scope, and any scope other than User
            // includes the projects.
            if (definition.Scope != SettingScope.Project)
            {
                origins.AddRange(Origins(null, await values.GetStructuredAsync(
                    definition.Key, SettingsContext.User, cancellationToken).ConfigureAwait(false)));
            }

            if (definition.Scope != SettingScope.User)
            {
                foreach (var projectId in projects.Keys)
                {
                    // One structured read is made per project, so the cost grows with the project
                    // count.
                    origins.AddRange(Origins(projectId, await values.GetStructuredAsync(
                        definition.Key, SettingsContext.ForProject(projectId), cancellationToken)
                        .ConfigureAwait(false)));
                }
            }

            return new AdminSetting(definition, [], origins);
        }

        var shown = new List<AdminSettingValue>();
        if (definition.Scope != SettingScope.Project)
        {
            // The user row is always present for user-visible settings, showing the definition's
            // default when nothing is stored.
            shown.Add(new AdminSettingValue(
                null, user.StoredUser.TryGetValue(definition.Key, out var stored) ? stored : definition.DefaultValue));
        }

        if (definition.Scope != SettingScope.User)
        {
            foreach (var (projectId, scope) in projects)
            {
                // A project row appears only where that project stores its own value. No default
                // is filled in for projects.
                if (scope.StoredProject.TryGetValue(definition.Key, out var stored))
                {
                    shown.Add(new AdminSettingValue(projectId, stored));
                }
            }
        }

        return new AdminSetting(definition, shown, []);
    }

    /// <summary>
    /// A null projectId marks origins that belong to the user scope.
    /// </summary>
    private static IEnumerable<AdminStructuredOrigin> Origins(Guid? projectId, StructuredSettingView view)
        => view.Origins.Select(origin => new AdminStructuredOrigin(
            projectId, origin.Origin.Kind.ToString(), origin.Origin.SourceId, origin.DisplayName,
            origin.Writable, origin.Items.Select(item => new AdminStructuredItem(
                item.Key, item.Value, item.Hash)).ToArray()));

    /// <summary>
    /// IsDefault is checked first, because enumerating a default ImmutableArray throws.
    /// </summary>
    private static bool IsCore(PluginCatalogSnapshot catalog, string pluginId) =>
        catalog.CoreRoles is { IsDefault: false } &&
        catalog.CoreRoles.Any(role => role.Candidates.Any(candidate => candidate.Candidate.PluginId == pluginId));

    /// <summary>
    /// A non-null project id selects that project's scope; null selects the user scope.
    /// </summary>
    private static SettingsContext Context(Guid? projectId) =>
        projectId is { } value ? SettingsContext.ForProject(value) : SettingsContext.User;

    public async Task<PluginInstallReceipt> InstallPluginAsync(
        ConversationCommandSource caller, PluginInstallRequest request, CancellationToken cancellationToken = default)
    {
        // The caller and the request are checked before the gate.
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(request);
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // A fresh PluginInstalls is built for each call but shares this instance's waiting list.
        return await Installs().InstallAsync(caller, request, operation.Token).ConfigureAwait(false);
    }

    public async Task ReleasePluginInstallAsync(
        ConversationCommandSource caller, Guid installId, CancellationToken cancellationToken = default)
    {
        // The caller is checked before the gate; the install is identified by installId.
        ArgumentNullException.ThrowIfNull(caller);
        using PluginOwnedOperation operation = Enter(cancellationToken);
        await Installs().ReleaseAsync(caller, installId, operation.Token).ConfigureAwait(false);
    }

    // Built on demand rather than captured at construction.
    private PluginInstalls Installs() => new(
        Get<IPluginManager>(), Get<Taldenix.Agent.Host.Core.Session.ICoreSessions>(),
        Get<CoreSettings>(), Get<PendingPrompts>(), Get<PluginGenerationRegistry>(),
        Get<CoreUpgradeRequests>(), Get<PluginGenerationFactory>(), Get<PluginPublicationState>(),
        Get<PluginRuntimeOperations>(), Get<PluginCatalog>(), generation, waiting);

    // The cleanup queues onto the runtime rather than running inline. A queue already disposed
    // while the app closes is logged instead.
    private void DropLost(ImmutableArray<WaitingPluginInstall> lost)
    {
        try
        {
            // Queued without awaiting and with no token, so the cleanup is not tied to whoever
            // triggered the drop.
            Get<PluginRuntimeOperations>().RunAsync(
                stopping => Installs().DropLostAsync(lost, stopping), CancellationToken.None);
        }
        catch (ObjectDisposedException)
        {
            // Only ObjectDisposedException is handled here. In that case the lost installs are
            // counted in the log rather than cleaned up.
            generation.Logger.Information(
                "{Count} waiting plugin installs were dropped while the app closes", lost.Length);
        }
    }

    /// <summary>
    /// Maps the whole catalog snapshot: families with their candidates, core roles with their
    /// candidates and last switch, the revision and any recovery problem.
    /// </summary>
    public async Task<PluginCatalogView> ReadPluginCatalogAsync(CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var snapshot = await Get<IPluginManager>().ReadCatalogAsync(operation.Token).ConfigureAwait(false);
        // A family counts as running when it has an active generation. A candidate's last attempt
        // is shown as its outcome followed by its diagnostic, and the trailing space is trimmed
        // when there is no diagnostic.
        var families = snapshot.Families.Select(family => new PluginFamilyView(
            family.PluginId, PluginFamilyName.Of(family), family.Kind.ToString(), family.RequestedEnabled,
            Running: family.ActiveGeneration is not null, family.DisabledReason?.ToString(),
            family.DisabledDetail, family.Selection, family.SelectedCandidate,
            family.ActiveGeneration?.Candidate, family.BundledDefault, family.Progress.RequestInProgress,
            family.Candidates.Select(candidate => new PluginCandidateView(
                candidate.Candidate, candidate.DisplayName, candidate.Installed, candidate.Enabled,
                candidate.FallbackOpt, candidate.ContractWarning,
                candidate.LastAttempt is { } bus ? $"{bus.Outcome} {bus.Diagnostic}".TrimEnd() : null,
                candidate.Problems.Select(problem => problem.Message).ToArray(), candidate.DataRemovalPrompt,
                candidate.Description)).ToArray())).ToArray();
        // Like ReadPluginsAsync, this checks IsDefault, so a default CoreRoles array yields no
        // roles.
        var roles = (snapshot.CoreRoles.IsDefault ? [] : snapshot.CoreRoles).Select(role => new CoreRoleView(
                role.RoleId, role.Required, role.Choice.ToString(), role.Selected, role.BundledDefault,
                role.Running?.Candidate, role.RunningReason,
                role.Candidates.Select(candidate => new CoreRoleCandidateView(
                    candidate.Candidate, candidate.DisplayName, candidate.IsBundledDefault,
                    candidate.IsUserInstalled, candidate.FailedLastStart, candidate.Fallback, candidate.OtherRoles,
                    candidate.Description)
                ).ToArray(),
                role.LastSwitch is { } switched
                    ? new CoreRoleSwitchView(
                        switched.OperationId, switched.Requested, switched.Phase.ToString(), switched.Diagnostic?.Message)
                    : null)).ToArray();
        // The revision is passed through, and the recovery problem is reduced to its description,
        // or null when there is none.
        return new PluginCatalogView(snapshot.Revision, families, roles, snapshot.RecoveryProblem?.Description);
    }

    // A version change goes through the same switch path as turning a plugin on or off.
    public async Task SelectPluginVersionAsync(
        string pluginId, CandidateSelection selection, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Resolved before the switch so the change delegate closes over one manager.
        var plugins = Get<IPluginManager>();
        // A null version is logged as "its bundled version". The text is used only if a detached
        // switch fails.
        await SwitchAsync(pluginId, selection.Version ?? "its bundled version",
            token => plugins.SelectAsync(pluginId, selection, token), operation.Token).ConfigureAwait(false);
    }

    public async Task SetFallbackCandidateAsync(
        CandidateKey candidate, bool fallback, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Passes straight through to the plugin manager.
        await Get<IPluginManager>().SetFallbackCandidateAsync(candidate, fallback, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task RetryPluginAsync(CandidateKey candidate, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Passes straight through to the plugin manager.
        await Get<IPluginManager>().RetryAsync(candidate, operation.Token).ConfigureAwait(false);
    }

    public async Task<PluginImportView> ImportPluginAsync(
        string archivePath, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // The archive path is wrapped in an import request.
        var result = await Get<IPluginManager>().ImportAsync(new PluginImportRequest(archivePath),
            operation.Token).ConfigureAwait(false);
        // All problems are joined with newlines into one message. The message is null when there
        // are none.
        return new PluginImportView(result.Candidate, result.InstalledSource, result.Problems.IsEmpty
            ? null : string.Join("\n", result.Problems.Select(problem => problem.Message)));
    }

    public async Task RemovePluginSourceAsync(PluginRemoval removal, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Adds the gate and the operation token, then shares the static path below.
        await RemovePluginSourceAsync(Get<IPluginManager>(), removal, operation.Token).ConfigureAwait(false);
    }

    // Static so it runs without the host's service graph; the interface method above adds the
    // administration gate. The catalog is read again before the source goes, so a plugin that
    // has not retired is not removed.
    public static async Task RemovePluginSourceAsync(
        IPluginManager manager, PluginRemoval removal, CancellationToken cancellationToken = default)
    {
        // The candidate whose source is to be removed.
        var target = removal.Candidate;
        var replacement = removal.Replacement;
        // Accepts no replacement, "bundled", or "candidate", and "candidate" exactly when a
        // replacement candidate is given. For example, "bundled" with a candidate set throws, and
        // so does "candidate" without one.
        if (replacement is not (null or "bundled" or "candidate") ||
            replacement == "candidate" != (removal.ReplacementCandidate is not null))
        {
            throw new ArgumentException(
                "Choose bundled, candidate with a replacement candidate, or no replacement.", nameof(removal));
        }

        // The target is switched away from only when it is running or selected. Otherwise the
        // catalog is left unchanged before removal.
        var before = await manager.ReadCatalogAsync(cancellationToken).ConfigureAwait(false);
        var family = before.Families.FirstOrDefault(item => item.PluginId == target.PluginId);
        if (family?.ActiveGeneration?.Candidate == target || family?.SelectedCandidate == target)
        {
            if (replacement == "bundled")
            {
                // Moves the family back to its bundled default.
                await manager.SelectAsync(target.PluginId, new(CandidateSelectionMode.BundledDefault, null, null),
                    cancellationToken).ConfigureAwait(false);
            }
            else if (removal.ReplacementCandidate is { } replacementCandidate)
            {
                // Enables the named replacement explicitly by its version and source location.
                await manager.EnableAsync(target.PluginId, new(
                    CandidateSelectionMode.Explicit, replacementCandidate.Version,
                    replacementCandidate.SourceLocation), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // With no replacement, the family is turned off.
                await manager.DisableAsync(target.PluginId, cancellationToken).ConfigureAwait(false);
            }
        }

        // Read again after the switch. Removal goes ahead only if the target no longer runs and
        // the family shows no request in progress and no listed generations.
        var published = await manager.ReadCatalogAsync(cancellationToken).ConfigureAwait(false);
        var retiring = published.Families.FirstOrDefault(item => item.PluginId == target.PluginId);
        if (retiring?.ActiveGeneration?.Candidate == target ||
            retiring?.Progress.RequestInProgress == true ||
            retiring?.Progress.Generations is { IsDefaultOrEmpty: false })
        {
            // The source stays in place; the switch requested above is not undone.
            throw new InvalidOperationException("The active plugin has not retired; its source was not removed.");
        }

        // The source location comes from the target candidate, and DeleteData decides whether its
        // data goes too.
        await manager.RemoveSourceAsync(new PluginSourceRemoval(target.SourceLocation, removal.DeleteData),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ForgetMissingPluginAsync(CandidateKey candidate, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Passes straight through to the plugin manager.
        await Get<IPluginManager>().ForgetMissingCandidateAsync(candidate, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task ClearPluginLoadLogAsync(CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Passes straight through to the plugin manager.
        await Get<IPluginManager>().ClearLoadLogAsync(operation.Token).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PluginProfileView>> ListPluginProfilesAsync(
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Each stored profile is mapped to its view through Profile.
        return (await Get<IPluginManager>().ListProfilesAsync(operation.Token).ConfigureAwait(false))
            .Select(Profile).ToArray();
    }

    public async Task<PluginProfileView> CreatePluginProfileAsync(
        string name, IReadOnlyList<PluginProfileEntry> entries,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // The entries are converted before the manager is called, so an unknown feature kind
        // throws and no profile is created.
        return Profile(await Get<IPluginManager>().CreateProfileAsync(new ProfileCreate(
            name, [.. entries.Select(Entry)]), operation.Token).ConfigureAwait(false));
    }

    public async Task<PluginProfileView> UpdatePluginProfileAsync(
        PluginProfileUpdate update, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // The expected revision goes to the manager with the update. Both upserts and removals are
        // parsed through Kind first.
        return Profile(await Get<IPluginManager>().UpdateProfileAsync(new ProfileUpdate(
            update.Id, update.ExpectedRevision)
        {
            Name = update.Name,
            Upserts = [.. update.Upserts.Select(Entry)],
            Removals = [.. update.Removals.Select(key => new ProfileEntryKey(Kind(key.Kind), key.Id))],
        }, operation.Token).ConfigureAwait(false));
    }

    public async Task DeletePluginProfileAsync(
        Guid profileId, long expectedRevision, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // The expected revision is passed so the manager can detect a profile that changed since
        // it was read.
        await Get<IPluginManager>().DeleteProfileAsync(profileId, expectedRevision, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<PluginProfileApplyView> ApplyPluginProfileAsync(
        Guid profileId, long expectedRevision, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var result = await Get<IPluginManager>().ApplyProfileAsync(profileId, expectedRevision, operation.Token)
            .ConfigureAwait(false);
        // Each requested entry is reported with its outcome text and diagnostic, alongside the
        // cancelled, rolled-back and skipped-role results.
        return new PluginProfileApplyView(result.ProfileId, result.ProfileRevision,
            result.Entries.Select(entry => new PluginProfileEntryOutcome(
                Entry(entry.Requested), entry.Outcome.ToString(), entry.Diagnostic)).ToArray(),
            result.Cancelled, result.RolledBack, result.SkippedRoles);
    }

    public async Task<Guid?> SwitchCoreRoleAsync(
        string roleId, CandidateKey? candidate, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var plugins = Get<IPluginManager>();
        // A null candidate returns the role to its bundled provider. The manager's optional id is
        // returned unchanged.
        return candidate is null
            ? await plugins.UseBundledCoreRoleAsync(roleId, operation.Token).ConfigureAwait(false)
            : await plugins.SelectCoreRoleAsync(roleId, candidate, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Case-sensitive, unlike the action and origin parses above. IsDefined rejects numeric strings
    /// that TryParse accepts.
    /// </summary>
    private static FeatureKind Kind(string value)
    {
        if (!Enum.TryParse<FeatureKind>(value, out var kind) || !Enum.IsDefined(kind))
        {
            throw new ArgumentException($"'{value}' is not a feature kind.", nameof(value));
        }

        return kind;
    }

    // The view's kind names are parsed through the real enum on the way in.
    private static ProfileEntry Entry(PluginProfileEntry entry) => new(
        new ProfileEntryKey(Kind(entry.Kind), entry.Id), entry.RequestedEnabled, entry.Selection);

    /// <summary>
    /// The reverse mapping sends the kind out as its ToString text.
    /// </summary>
    private static PluginProfileEntry Entry(ProfileEntry entry) => new(
        entry.Key.Kind.ToString(), entry.Key.Id, entry.RequestedEnabled, entry.Selection);

    /// <summary>
    /// Maps the profile's entries and roles and passes its Shipped flag through unchanged.
    /// </summary>
    private static PluginProfileView Profile(FeatureProfile profile) => new(
        profile.Id, profile.Name, profile.Revision, [.. profile.Entries.Select(Entry)],
        [.. profile.Roles.Select(role => new PluginProfileRoleView(role.RoleId, role.PluginId, role.Provider))],
        profile.Shipped);

    public async Task<ThemeChoices> ReadThemesAsync(CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var themes = Get<IThemeManagement>();
        // The current theme's key is read before the list, so the key and the list come from two
        // separate calls.
        var resolution = await themes.GetThemeAsync(operation.Token).ConfigureAwait(false);
        return new ThemeChoices(resolution.Key,
            (await themes.ListThemesAsync(operation.Token).ConfigureAwait(false)).Select(Theme).ToArray());
    }

    public async Task UseThemeAsync(string key, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Passes straight through to theme management.
        await Get<IThemeManagement>().UseThemeAsync(key, operation.Token).ConfigureAwait(false);
    }

    public async Task<ThemeChange> ImportThemeAsync(string path, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var result = await Get<IThemeManagement>().ImportThemeAsync(path, operation.Token).ConfigureAwait(false);
        // The entry is mapped only when the import produced one; the error is passed through
        // either way.
        return new ThemeChange(result.Entry is { } entry ? Theme(entry) : null, result.Error);
    }

    public async Task<ThemeChange> DeleteThemeAsync(string key, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // A deletion never returns an entry, only a possible error.
        var result = await Get<IThemeManagement>().DeleteThemeAsync(key, operation.Token).ConfigureAwait(false);
        return new ThemeChange(null, result.Error);
    }

    public async Task SetTypographyAsync(string json, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Parsed after the gate. A parse failure becomes an argument error on json, and theme
        // management is not called.
        TypographyOverrides overrides;
        try { overrides = TypographyOverrides.Read(json); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            throw new ArgumentException(ex.Message, nameof(json), ex);
        }

        await Get<IThemeManagement>().SetTypographyAsync(overrides, operation.Token).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<EmbeddingEngineChoice>> ReadEmbeddingEnginesAsync(
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // An engine is marked chosen when its connection id equals the stored id, compared as
        // strings.
        var chosen = await Get<CoreSettings>().ReadEmbeddingEngineAsync(operation.Token).ConfigureAwait(false);
        return (await Get<ICoreInference>().ListEmbeddingEnginesAsync(operation.Token).ConfigureAwait(false))
            .Select(engine => new EmbeddingEngineChoice(
                engine.ConnectionId, engine.DisplayName, engine.ConnectionId == chosen)).ToArray();
    }

    public async Task SetEmbeddingEngineAsync(string? connectionId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // The result goes through Changed, so a conflict or refusal throws. The returned hash is
        // discarded.
        Changed(await Get<CoreSettings>().WriteEmbeddingEngineAsync(connectionId, operation.Token)
            .ConfigureAwait(false));
    }

    public async Task<IReadOnlyList<BlockedAction>> ReadBlockedActionsAsync(
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // The effect is sent as its ToString text, or null, along with the match and the entry's
        // hash.
        return (await Get<PersonalPermissionRules>().GetEntriesAsync(operation.Token).ConfigureAwait(false))
            .Select(entry => new BlockedAction(entry.Id,
                new BlockedActionRule(entry.Rule.Effect?.ToString(), entry.Rule.Match), entry.Hash)).ToArray();
    }

    public async Task<string> ChangeBlockedActionAsync(
        string id, BlockedActionRule? rule, string expectedHash, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // A name the core does not know cannot compile into a rule, so it is refused rather than
        // stored as something that would match nothing.
        ToolEffect? effect = default;
        // The effect name is matched case-sensitively. A rule with no effect is stored with a null
        // effect.
        if (rule?.Effect is { } name)
        {
            // IsDefined rejects numeric strings that TryParse would accept.
            if (!Enum.TryParse<ToolEffect>(name, out var value) || !Enum.IsDefined(value))
            {
                throw new ArgumentException($"'{name}' is not a tool effect.", nameof(rule));
            }

            effect = value;
        }

        // A null rule is passed as null. The hash check and result handling follow Changed.
        return Changed(await Get<PersonalPermissionRules>().ChangeAsync(id,
            rule is null ? null : new DenyRule(effect, rule.Match), expectedHash, operation.Token)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Runs synchronously. Cancellation is checked once, before the restart is requested. After
    /// that the token has no effect.
    /// </summary>
    public Task RestartAsync(string reason, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Throws before RestartOrderly if the operation token is already cancelled.
        operation.Token.ThrowIfCancellationRequested();
        Get<IApplicationRestart>().RestartOrderly(reason);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A theme with a file name is flagged, and one without is not.
    /// </summary>
    private static ThemeChoice Theme(ThemeCatalogEntry entry) =>
        new(entry.Key, entry.DisplayName, entry.FileName is not null);

    // The core's one structured result becomes this surface's one shape: a change reports its
    // new hash, and a refusal or a conflict goes back as an argument error the page shows.
    private static string Changed(StructuredChangeResult result) => result.Status switch
    {
        StructuredChangeStatus.Changed => result.Hash ?? string.Empty,
        StructuredChangeStatus.Conflict => throw new ArgumentException("The setting changed. Read it again."),
        _ => throw new ArgumentException(result.Message ?? $"The change was refused ({result.Status})."),
    };

    /// <summary>
    /// A null project is passed on as Guid.Empty.
    /// </summary>
    public async Task<IReadOnlyList<ToolSourceView>> ReadToolSourcesAsync(
        Guid? projectId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        var publication = await Get<PluginPublicationState>().GetSnapshotAsync(
            operation.Token).ConfigureAwait(false);
        // Each source's view is built from the publication, its log keys and the set of disabled
        // switches.
        var disabled = await Get<ToolSourceSwitches>().GetDisabledAsync(operation.Token).ConfigureAwait(false);
        var logs = Get<ToolSourceLogs>();
        return ToolSourceCatalog.From(publication)
            .Select(source => ToolSourceCatalog.View(
                source, logs.KeysOf(source.PluginId, source.SourceId), disabled, projectId ?? Guid.Empty))
            .ToArray();
    }

    public async Task SetToolSourceEnabledAsync(
        ToolSourceSwitchRef target, bool enabled, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // Copies the target's fields into a switch, including ControlKey.
        await Get<ToolSourceSwitches>().SetEnabledAsync(
                new ToolSourceSwitch(target.PluginId, target.SourceId, target.SourceKey, target.ProjectId)
                    { ControlKey = target.ControlKey }, enabled, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<CommandResult> RunToolSourceActionAsync(
        ToolSourceActionRef action, Guid? projectId, CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = Enter(cancellationToken);
        // The action is run through the current publication state with the given project.
        return await ToolSourceCatalog.InvokeActionAsync(
            Get<PluginPublicationState>(), action, projectId, operation.Token).ConfigureAwait(false);
    }

    public Task<ToolSourceLogView> ReadToolSourceLogAsync(
        string pluginId, string sourceId, string sourceKey, long afterSequence,
        CancellationToken cancellationToken = default)
    {
        // Runs synchronously. The operation is disposed before the finished task is returned.
        using var operation = Enter(cancellationToken);
        // Returns lines after afterSequence. NextSequence and EvictedBefore tell the caller where
        // to continue and what has already been dropped.
        var page = Get<ToolSourceLogs>().Read(pluginId, sourceId, sourceKey, afterSequence);
        return Task.FromResult(new ToolSourceLogView(
            page.Lines.Select(line => new ToolSourceLogLineView(line.Sequence, line.Entry)).ToArray(),
            page.NextSequence, page.EvictedBefore));
    }
}
