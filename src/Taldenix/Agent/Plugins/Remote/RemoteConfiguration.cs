/*
 * Serves the configuration requests that arrive over the remote link. HandleAsync dispatches on
 * the message type, reads the typed body, calls the host administration service and sends a reply
 * that carries the request's id. ReadAsync builds the snapshot of plugins, settings pages and
 * unarchived projects; Editor decides both how each setting is presented and whether a raw write
 * may change it, so the read view and the write check agree. Connection actions run as background
 * tasks tracked in a list under a lock; DisposeAsync cancels them through the shared lifetime
 * token and waits for them.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteConfiguration(
    IHostAdministration administration,
    ISessionManager sessions,
    RemoteLink link,
    ILogger logger) : IAsyncDisposable
{
    /// <summary>
    /// Thrown by the plugin.set case when the request disables the plugin with id
    /// "taldenix.remote". Enabling it, or changing any other plugin, goes through.
    /// </summary>
    internal const string SelfDisableRefusal = "Remote cannot turn itself off remotely; it would end this connection.";

    /// <summary>
    /// Handles answers from this set, and HandleAsync has one case for each of its entries, so a
    /// type accepted by Handles never reaches the default case.
    /// </summary>
    private static readonly ImmutableHashSet<string> Types = ["config.read", "plugin.set", "setting.set",
        "setting.item.set", "secret.set", "connection.list", "connection.open", "connection.field",
        "connection.action", "connection.save", "connection.read", "connection.close", "connection.remove"];

    // Raw settings writes are for settings with an ordinary editor: the plugin-management settings
    // are changed only through their operations, and the settings maintained by another operation
    // are rejected with its name.
    internal const string CoreOwner = "agent-ds.core";
    /// <summary>
    /// Only settings of this owner whose type is StructuredList are routed to the mcp.act
    /// operation; its other settings stay writable here.
    /// </summary>
    private const string McpOwner = "taldenix.mcp";

    /// <summary>
    /// Keyed by setting key under CoreOwner only. A key found here gets the named editor in the
    /// read view, and raw writes to it are refused with a message naming the operation.
    /// </summary>
    private static readonly Dictionary<string, (string Editor, string Operation)> CoreOwners = new(StringComparer.Ordinal)
    {
        ["theme-id"] = ("theme", "theme.use"),
        ["appearance.typography"] = ("typography", "theme.typography"),
        ["inference.embedding"] = ("embedding", "embedding.set"),
        ["sandbox.deny-rules"] = ("rules", "rules.change"),
        ["plugins.profiles"] = ("profiles", "profiles.update"),
        ["tool-sources.disabled"] = ("toolSources", "toolsources.switch"),
    };

    /// <summary>
    /// These keys are left out of ReadAsync's settings and refused by CheckRawWriteAsync before any
    /// settings lookup.
    /// </summary>
    private static readonly HashSet<string> PluginManagerKeys = new(StringComparer.Ordinal)
    {
        "plugins.families", "plugins.core-roles", "plugins.shipped-profiles-seen",
    };

    /// <summary>
    /// Its token is passed to every background connection action; DisposeAsync cancels it and
    /// disposes it last.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Guards actions, which RunInBackground changes and DisposeAsync copies.
    /// </summary>
    private readonly object gate = new();
    private readonly List<Task> actions = [];

    public static bool Handles(string type) => Types.Contains(type);

    /// <summary>
    /// Exceptions from reading the body, from the checks or from administration propagate to the
    /// caller, and no reply is sent for that request. Most cases answer with "ok", some with a body
    /// of their own.
    /// </summary>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            case "config.read":
                await ReplyAsync(from, message, "config", await ReadAsync(cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
                break;
            case "plugin.set":
                {
                    var request = message.Read<RemotePluginSet>();
                    // The refusal comes before the administration call, so nothing has changed
                    // when the exception is thrown.
                    if (request.Enabled == false && request.PluginId == "taldenix.remote")
                        throw new InvalidOperationException(SelfDisableRefusal);
                    await administration.SetPluginEnabledAsync(request.PluginId, request.Enabled, cancellationToken)
                        .ConfigureAwait(false);
                    await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "setting.set":
                {
                    var setting = message.Read<RemoteSettingSet>();
                    // The check throws ArgumentException for routed, plugin-manager or
                    // project-scoped-without-project settings, so the write below only runs for
                    // settings editable here.
                    await CheckRawWriteAsync(setting.OwnerId, setting.SettingKey, setting.ProjectId, cancellationToken)
                        .ConfigureAwait(false);
                    await administration.SetSettingAsync(setting.OwnerId, setting.ProjectId, setting.SettingKey,
                        setting.Value, cancellationToken).ConfigureAwait(false);
                    await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "setting.item.set":
                {
                    var item = message.Read<RemoteSettingItemSet>();
                    await CheckRawWriteAsync(item.OwnerId, item.SettingKey, item.ProjectId, cancellationToken)
                        .ConfigureAwait(false);
                    // The expected hash goes to administration with the item, and the hash it
                    // returns is sent back in the reply body.
                    var hash = await administration.SetSettingItemAsync(item.OwnerId, item.ProjectId, item.SettingKey,
                        item.OriginKind, item.OriginSourceId, item.ItemKey, item.Value, item.ExpectedHash,
                        cancellationToken).ConfigureAwait(false);
                    await ReplyAsync(from, message, "ok", new RemoteSettingItemSaved(hash), cancellationToken)
                        .ConfigureAwait(false);
                    break;
                }
            case "secret.set":
                {
                    // Secrets skip CheckRawWriteAsync; the owner and key go straight to
                    // administration.
                    var secret = message.Read<RemoteSecretSet>();
                    await administration.SetSecretAsync(secret.OwnerId, secret.SecretKey, secret.Value, cancellationToken)
                        .ConfigureAwait(false);
                    await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "connection.list":
                {
                    var providers = await administration.ListConnectionProvidersAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // Flattens each provider to its id and name plus a summary (id and name) for
                    // each of its connections.
                    await ReplyAsync(from, message, "connection.list", new RemoteConnectionList(
                        [.. providers.Select(provider => new RemoteProvider(provider.ProviderId, provider.Name,
                            [.. provider.Connections.Select(connection =>
                                new RemoteConnectionSummary(connection.ConnectionId, connection.Name))]))]),
                        cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "connection.open":
                {
                    var open = message.Read<RemoteConnectionOpen>();
                    await DraftAsync(from, message, await administration.OpenConnectionDraftAsync(open.ProviderId,
                        open.ConnectionId, cancellationToken).ConfigureAwait(false), cancellationToken)
                        .ConfigureAwait(false);
                    break;
                }
            case "connection.field":
                {
                    var change = message.Read<RemoteConnectionFieldSet>();
                    await DraftAsync(from, message, await administration.SetConnectionDraftFieldAsync(change.DraftId,
                        new ConnectionFieldValue(change.Name, change.Value, change.SecretEdit, Rows(change.Rows)),
                        cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "connection.action":
                {
                    var run = message.Read<RemoteConnectionActionRun>();
                    // The "ok" goes out before the action starts. The action's outcome arrives
                    // later as a separate "connection.draft" message that is not tied to this
                    // request.
                    await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                    RunInBackground(from, run);
                    break;
                }
            case "connection.save":
                {
                    var draft = message.Read<RemoteConnectionDraftRef>();
                    var connectionId = await administration.SaveConnectionDraftAsync(draft.DraftId, cancellationToken)
                        .ConfigureAwait(false);
                    await ReplyAsync(from, message, "ok", new RemoteConnectionSaved(connectionId), cancellationToken)
                        .ConfigureAwait(false);
                    break;
                }
            case "connection.read":
                {
                    var draft = message.Read<RemoteConnectionDraftRef>();
                    await DraftAsync(from, message, await administration.ReadConnectionDraftAsync(draft.DraftId,
                        cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "connection.close":
                {
                    await administration.CloseConnectionDraftAsync(message.Read<RemoteConnectionDraftRef>().DraftId,
                        cancellationToken).ConfigureAwait(false);
                    await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "connection.remove":
                {
                    await administration.RemoveConnectionAsync(message.Read<RemoteConnectionRemove>().ConnectionId,
                        cancellationToken).ConfigureAwait(false);
                    await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                    break;
                }
            default:
                // Reached only for a type outside the cases above.
                throw new ArgumentException("The request type " + message.Type + " is not a configuration request.");
        }
    }

    /// <summary>
    /// Cancel first so running actions observe the token, then copy the list under the lock and
    /// wait. A cancellation surfacing from WhenAll is swallowed; any other exception a task ended
    /// with propagates from here, and the token source is then left undisposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await lifetime.CancelAsync().ConfigureAwait(false);
        Task[] running;
        lock (gate) running = [.. actions];
        try { await Task.WhenAll(running).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        lifetime.Dispose();
    }

    /// <summary>
    /// The three reads run one after another. Settings owned by CoreOwner whose key is in
    /// PluginManagerKeys are dropped, each page gets its Kind, and archived projects are filtered
    /// out here as well.
    /// </summary>
    internal async Task<RemoteConfig> ReadAsync(CancellationToken cancellationToken)
    {
        var plugins = await administration.ReadPluginsAsync(cancellationToken).ConfigureAwait(false);
        var pages = await administration.ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        var projects = await sessions.ListProjectsAsync(false, cancellationToken).ConfigureAwait(false);
        return new RemoteConfig(
            [.. plugins.Select(plugin => new RemoteConfigPlugin(plugin.PluginId, plugin.Name, plugin.Version,
                plugin.Enabled, plugin.Core))],
            [.. pages.Select(page => new RemoteSettingsPage(page.PageId, page.Name, page.Category, page.ParentId,
                page.ListsPlugins, page.ListsConnections,
                [.. page.Groups.Select(group => new RemoteSettingsGroup(group.OwnerId, group.Heading,
                [.. group.Settings.Where(setting => !IsPluginManagerKey(group.OwnerId, setting.Definition.Key))
                    .Select(setting => Setting(group.OwnerId, setting))],
                [.. group.Secrets.Select(secret => new RemoteSecretState(secret.SecretKey, secret.Name,
                    secret.IsSet))]))])
            {
                // Null for any page id PageKind does not list.
                Kind = PageKind(page.PageId),
            })],
            [.. projects.Where(project => project.Archived == false)
                .Select(project => new RemoteConfigProject(project.Id, project.Name))]);
    }

    /// <summary>
    /// Device and Browser interactions map to their own names; every other kind is sent as
    /// "prerequisite". A missing Uri becomes null, and a draft without an interaction gets a null
    /// interaction.
    /// </summary>
    internal static RemoteConnectionDraft Draft(ConnectionDraftView draft) => new(draft.DraftId,
        [.. draft.Fields.Select(Field)],
        [.. draft.Actions.Select(action => new RemoteConnectionAction(action.ActionId, action.Label))],
        draft.Interaction is { } interaction
            ? new RemoteInteraction(interaction.Kind switch
            {
                ConnectionInteractionKind.Device => "device",
                ConnectionInteractionKind.Browser => "browser",
                _ => "prerequisite",
            }, interaction.Text, interaction.Uri?.AbsoluteUri, interaction.Code, interaction.ExpiresAt,
                interaction.CallbackField, interaction.ContinueActionId, interaction.CancelActionId,
                interaction.RecheckActionId)
            : null);

    // The editor controls and an explanation for a value this channel cannot change. An absent
    // explanation marks the value as editable here.
    internal static (string Type, string? Unsupported) Editor(string ownerId, SettingDefinition definition)
    {
        // Precedence: plugin-manager keys first, then keys routed to an operation, then the plain
        // type. For example, CoreOwner with key "theme-id" gives ("theme", "<name> is changed with
        // theme.use; this request cannot change it."), while an unlisted Choice setting gives
        // ("choice", null).
        if (IsPluginManagerKey(ownerId, definition.Key))
            return (definition.Type.ToString(),
                definition.DisplayName + " is changed through the Plugins page operations.");
        (string Editor, string Operation)? operation = (ownerId, definition.Type) switch
        {
            (CoreOwner, _) when CoreOwners.TryGetValue(definition.Key, out var known) => known,
            (McpOwner, SettingValueType.StructuredList) => ("mcp", "mcp.act"),
            _ => null,
        };
        if (operation is { } routed)
            return (routed.Editor,
                definition.DisplayName + " is changed with " + routed.Operation + "; this request cannot change it.");
        // Three types get camel-case names; any other type uses its enum member name unchanged.
        return (definition.Type switch
        {
            SettingValueType.Choice => "choice",
            SettingValueType.StringList => "stringList",
            SettingValueType.ChoiceList => "choiceList",
            var type => type.ToString(),
        }, null);
    }

    private static bool IsPluginManagerKey(string ownerId, string key)
        => ownerId == CoreOwner && PluginManagerKeys.Contains(key);

    /// <summary>
    /// Reads all settings pages and stops at the first group of this owner that defines the key. If
    /// no group defines it, the method returns without error and the write is left to
    /// administration.
    /// </summary>
    private async Task CheckRawWriteAsync(string ownerId, string settingKey, Guid? projectId,
        CancellationToken cancellationToken)
    {
        if (IsPluginManagerKey(ownerId, settingKey))
            throw new ArgumentException(settingKey + " is changed through the Plugins page operations.");
        var pages = await administration.ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var group in pages.SelectMany(page => page.Groups))
        {
            // An owner can have groups on several pages, so a group without the key moves on to
            // the next rather than ending the search.
            if (group.OwnerId != ownerId) continue;
            var setting = group.Settings.FirstOrDefault(setting => setting.Definition.Key == settingKey);
            if (setting is null) continue;
            if (Editor(ownerId, setting.Definition).Unsupported is { } unsupported)
                throw new ArgumentException(unsupported);
            // A project-scoped setting needs a project id; a global setting accepts one with or
            // without it.
            if (setting.Definition.Scope == SettingScope.Project && projectId is null)
                throw new ArgumentException(setting.Definition.DisplayName + " is set per project; choose a project.");
            return;
        }
    }

    // The kind of page a settings section stands for; an ordinary section has none.
    private static string? PageKind(string pageId) => pageId switch
    {
        "advanced/usage" => "usage",
        "advanced/topics" => "topics",
        "about" => "about",
        "security/auth-server" => "auth-server",
        "advanced/tool-sources" => "tool-sources",
        "plugin:taldenix.mcp" => "mcp-servers",
        "plugin:taldenix.memory" => "memory-sources",
        _ => null,
    };

    /// <summary>
    /// Origins are built only for StructuredList settings, so other types send null origins.
    /// </summary>
    private static RemoteSetting Setting(string ownerId, AdminSetting setting)
    {
        var definition = setting.Definition;
        var editor = Editor(ownerId, definition).Type;
        var remote = new RemoteSetting(definition.Key, definition.DisplayName, definition.Type.ToString(),
            definition.Scope.ToString(),
            [.. setting.Values.Select(value => new RemoteSettingValue(value.ProjectId, value.Value))],
            definition.Type == SettingValueType.StructuredList
                ? [.. setting.Origins.Select(origin => new RemoteOrigin(origin.ProjectId, origin.Kind, origin.SourceId,
                    origin.Name, origin.Writable,
                    [.. origin.Items.Select(item => new RemoteOriginItem(item.ItemKey, item.Value, item.Hash))]))]
                : null)
        {
            // Constraints are sent as a JSON element serialized with the remote options, so any
            // constraint type passes through without a dedicated remote type.
            Description = definition.ShortDescription,
            Constraints = definition.Constraints is null
                ? null
                : JsonSerializer.SerializeToElement(definition.Constraints, RemoteJson.Options),
            Unit = definition.Unit?.ToString(),
            Editor = editor,
        };
        // Choices are listed only when the editor is "choice" or "choiceList" and the constraints
        // are ChoiceConstraints. A routed setting, whose editor is for example "theme", gets no
        // choices even if its constraints hold options.
        return remote with { Choices = editor is "choice" or "choiceList"
            && definition.Constraints is ChoiceConstraints options
            ? [.. options.Options.Select(option => new RemoteSettingChoice(option.Id, option.DisplayName))]
            : null };
    }

    /// <summary>
    /// Unknown field kinds fall back to "text". Group rows are mapped recursively, each row
    /// becoming a list of fields built by this same method.
    /// </summary>
    private static RemoteConnectionField Field(ConnectionFieldView field) => new(field.Name, field.Label,
        field.Kind switch
        {
            ConnectionFieldKind.Secret => "secret",
            ConnectionFieldKind.Choice => "choice",
            ConnectionFieldKind.Boolean => "boolean",
            ConnectionFieldKind.Number => "number",
            ConnectionFieldKind.Group => "group",
            _ => "text",
        }, field.Required, field.Choices, field.Value,
        field.Rows is null ? null : [.. field.Rows.Select(IReadOnlyList<RemoteConnectionField> (row) => [.. row.Select(Field)])]);

    // A repeatable group arrives as one value per row.
    private static IReadOnlyList<IReadOnlyList<ConnectionFieldValue>>? Rows(
        IReadOnlyList<IReadOnlyList<RemoteConnectionFieldValue>>? rows)
        => rows is null
            ? null
            : [.. rows.Select(IReadOnlyList<ConnectionFieldValue> (row) =>
                [.. row.Select(value => new ConnectionFieldValue(value.Name, value.Value, value.SecretEdit, Rows(value.Rows)))])];

    // An action may run for a long time (a sign-in, for one), so it runs off the request's path and
    // reports its draft when it finishes.
    private void RunInBackground(string from, RemoteConnectionActionRun action)
    {
        // Read once, before the task starts, so the task keeps its own copy of the token.
        var cancellationToken = lifetime.Token;
        // CancellationToken.None lets the delegate start even after lifetime is cancelled;
        // cancellation is observed only by the calls inside.
        var task = Task.Run(async () =>
        {
            ConnectionDraftView draft;
            try
            {
                draft = await administration.RunConnectionDraftActionAsync(action.DraftId, action.ActionId,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
            {
                // A failed action is logged, and the draft is read again so the client still
                // receives its current state. If that read throws KeyNotFoundException, nothing is
                // sent.
                RemoteLog.Warning(logger, $"The connection draft {action.DraftId} action {action.ActionId} failed",
                    error);
                try
                {
                    draft = await administration.ReadConnectionDraftAsync(action.DraftId, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (KeyNotFoundException) { return; }
            }
            // A null request id marks the message as unsolicited; RemoteUnavailableException is
            // swallowed so the task ends quietly.
            try
            {
                // The remote side may be gone by the time the action finishes.
                await link.SendAsync(from, "connection.draft", Draft(draft), null, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (RemoteUnavailableException) { }
        }, CancellationToken.None);
        // Finished tasks are pruned on each add, so the list holds only tasks that may still be
        // running.
        lock (gate)
        {
            actions.RemoveAll(task => task.IsCompleted);
            actions.Add(task);
        }
    }

    private Task DraftAsync(string to, RemoteMessage request, ConnectionDraftView draft, CancellationToken cancellationToken)
        => ReplyAsync(to, request, "connection.draft", Draft(draft), cancellationToken);

    private Task OkAsync(string to, RemoteMessage request, CancellationToken cancellationToken)
        => ReplyAsync(to, request, "ok", RemoteEmpty.Value, cancellationToken);

    /// <summary>
    /// Every reply carries the request's id, which ties it to the message it answers.
    /// </summary>
    private Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken)
        => link.SendAsync(to, type, body, request.Id, cancellationToken);
}
