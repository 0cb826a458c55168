/*
 * Connects a remote link to the shared MCP servers administration service, so a remote page can
 * read and change MCP server settings. Integration imports that service and wraps it in
 * McpHandler. HandleAsync dispatches each incoming message by its type, calls the service, maps
 * the returned views to Remote* records and replies through the link with the request's id. The
 * first "mcp.watch" subscribes to catalog changes and, while that subscription is held, each
 * change wakes the watchers registered in RemoteChangeWatch. DisposeAsync disposes the watch and
 * then the subscription.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Remote;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.Mcp.Contracts;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Remote.Mcp;

/// <summary>
/// Remote access to the shared MCP servers page.
/// </summary>
public sealed class Integration : IRemoteIntegration
{
    /// <summary>
    /// Only context is checked for null. The administration service is imported by the two fixed
    /// names, and the handler gets the system clock, so change timing follows real time.
    /// </summary>
    public IRemoteParentHandler Create(
        PluginContext context,
        RemoteLink link,
        IRemoteLinkedFiles linkedFiles,
        IRemoteSignIns signIns,
        IRemoteTransfers transfers,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(context);

        return new McpHandler(
            context.Services.Import<IMcpServersAdministration>("taldenix.mcp", "mcp.servers"),
            link,
            signIns,
            TimeProvider.System,
            logger);
    }
}

/// <summary>Parent protocol for the shared MCP management page.</summary>
internal sealed class McpHandler : IRemoteParentHandler, IAsyncDisposable
{
    /// <summary>
    /// Built on the same link with the message type "mcp.changed". Watchers are added and removed
    /// by their sender address and woken through Changed.
    /// </summary>
    private readonly RemoteChangeWatch watch;
    /// <summary>
    /// Gate with a single slot that serialises SubscribeAsync, so two concurrent "mcp.watch"
    /// requests cannot both subscribe to the service.
    /// </summary>
    private readonly SemaphoreSlim subscribing = new(1, 1);
    private IMcpServersAdministration servers;
    private RemoteLink link;
    private IRemoteSignIns signIns;
    /// <summary>
    /// Null until the first watch request. DisposeAsync swaps it back to null.
    /// </summary>
    private IAsyncDisposable subscription;

    public McpHandler(
        IMcpServersAdministration servers,
        RemoteLink link,
        IRemoteSignIns signIns,
        TimeProvider time,
        ILogger logger)
    {
        this.servers = servers;
        this.link = link;
        this.signIns = signIns;
        watch = new RemoteChangeWatch(this.link, "mcp.changed", time, logger);
    }

    /// <summary>
    /// Unknown message types throw ArgumentException. Every reply is sent to the sender and tied to
    /// the request through message.Id in ReplyAsync.
    /// </summary>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            case "mcp.watch":
                // Subscribing comes before registering the watcher. If the subscription throws,
                // the sender is not added and gets no "ok".
                await SubscribeAsync(cancellationToken).ConfigureAwait(false);
                watch.Add(from);
                await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                break;
            case "mcp.unwatch":
                // The catalog subscription stays in place even when no watchers remain.
                watch.Remove(from);
                await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                break;
            case "mcp.read":
            {
                // Problems are flattened to display name, file path and message. The plugin-log
                // flag is passed through unchanged.
                var page = await servers.ReadAsync(message.Read<RemoteMcpRead>().ProjectId, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp", new RemoteMcpPage(
                    [.. page.Rows.Select(Row)],
                    [.. page.Problems.Select(problem => new RemoteMcpOriginProblem(problem.DisplayName, problem.FilePath, problem.Problem))],
                    page.HasPluginLog), cancellationToken).ConfigureAwait(false);
                break;
            }
            case "mcp.server":
            {
                var request = message.Read<RemoteMcpServerRead>();
                // A missing server becomes a KeyNotFoundException, so the request fails instead of
                // being answered with an empty body.
                var server = await servers.ReadServerAsync(request.ControlKey, request.ProjectId, cancellationToken).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException("That server is gone.");
                await ReplyAsync(from, message, "mcp.server", Server(server), cancellationToken).ConfigureAwait(false);
                break;
            }
            case "mcp.log":
            {
                var request = message.Read<RemoteMcpLogRead>();
                // ReadLog is synchronous and takes the key and project straight from the request.
                await ReplyAsync(from, message, "mcp.log", Log(servers.ReadLog(request.Key, request.ProjectId)), cancellationToken).ConfigureAwait(false);
                break;
            }
            case "mcp.act":
                await ActAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new ArgumentException("The request type " + message.Type + " is not an MCP request.");
        }
    }

    /// <summary>
    /// Interlocked.Exchange hands the subscription to exactly one caller, so concurrent disposals
    /// dispose it at most once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        watch.Dispose();
        var dropped = Interlocked.Exchange(ref subscription, null);
        if (dropped is not null)
        {
            await dropped.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each action checks its required fields through Key, Required and Value, which throw
    /// ArgumentException before the service is called. Arguments are evaluated left to right, so a
    /// missing control key is reported ahead of other missing fields. Most actions answer
    /// "mcp.result" with a null control key. add and update answer through EditAsync with the
    /// edited server's key. account.projects answers "mcp.projects", and cancelsignin and secret
    /// answer "ok".
    /// </summary>
    private async Task ActAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        var act = message.Read<RemoteMcpAct>();
        switch (act.Action)
        {
            case "add":
            {
                // Adding needs no control key. ProjectId goes through as given, including null.
                var edit = await servers.AddAsync(
                    act.ProjectId,
                    Required(act.Name, "name"),
                    Value(act.Entry, "entry"),
                    cancellationToken).ConfigureAwait(false);
                await EditAsync(from, message, edit, cancellationToken).ConfigureAwait(false);
                return;
            }
            case "update":
            {
                var edit = await servers.UpdateAsync(
                    Key(act),
                    Required(act.Name, "name"),
                    Value(act.Entry, "entry"),
                    cancellationToken).ConfigureAwait(false);
                await EditAsync(from, message, edit, cancellationToken).ConfigureAwait(false);
                return;
            }
            case "remove":
            {
                var outcome = await servers.RemoveAsync(Key(act), cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "enable":
            {
                // Unlike retry or signout, enabling needs a project id, which is unwrapped from
                // its nullable form.
                var outcome = await servers.SetEnabledAsync(
                    Key(act),
                    Value(act.ProjectId, "projectId"),
                    Value(act.Enabled, "enabled"),
                    cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "allow":
            {
                var outcome = await servers.AllowAsync(
                    Key(act),
                    Value(act.ProjectId, "projectId"),
                    Value(act.Granted, "granted"),
                    cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "filter":
            {
                // A missing Include or Exclude list becomes empty, while a missing filter throws.
                // That throw only runs after Key(act) has passed.
                var outcome = await servers.SaveFilterAsync(
                    Key(act),
                    act.ProjectId,
                    act.Filter is { } filter
                        ? new McpToolFilter(filter.Include ?? [], filter.Exclude ?? [])
                        : throw new ArgumentException("The action needs filter."),
                    cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "retry":
            {
                var outcome = await servers.RetryAsync(Key(act), act.ProjectId, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "account.projects":
            {
                var projects = await servers.ProjectsUsingAccountAsync(
                    Key(act),
                    Required(act.AccountId, "accountId"),
                    cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.projects", new RemoteMcpProjects(projects), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "account.choose":
            {
                // AccountId goes through without a null check here, unlike rename and remove.
                var outcome = await servers.ChooseAccountAsync(Key(act), act.ProjectId, act.AccountId, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "account.create":
            {
                // The label is required. AssignTo goes through as given.
                var outcome = await servers.CreateAccountAsync(Key(act), Required(act.Label, "label"), act.AssignTo, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "account.rename":
            {
                var outcome = await servers.RenameAccountAsync(Key(act), Required(act.AccountId, "accountId"), Required(act.Label, "label"), cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "account.remove":
            {
                var outcome = await servers.RemoveAccountAsync(Key(act), Required(act.AccountId, "accountId"), cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "signin":
            {
                // The key is read before StartAsync so that a missing control key fails at once
                // rather than inside the callback. signIns.StartAsync gets the request and is
                // given no reply here. The callback maps the service result, with its in-progress
                // flag, to a RemoteSignInOutcome.
                var controlKey = Key(act);
                await signIns.StartAsync(from, message, async (presenter, token) =>
                {
                    var result = await servers.SignInAsync(controlKey, act.ProjectId, presenter, token).ConfigureAwait(false);
                    return new RemoteSignInOutcome(result.Succeeded, InProgress(result), result.Message);
                }, cancellationToken).ConfigureAwait(false);
                return;
            }
            case "signout":
            {
                var outcome = await servers.SignOutAsync(Key(act), act.ProjectId, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "mcp.result", new RemoteMcpResult(outcome.Succeeded, outcome.Message, null), cancellationToken).ConfigureAwait(false);
                return;
            }
            case "cancelsignin":
                // The cancel call is synchronous, and the "ok" only confirms that it was issued.
                servers.CancelSignIn(Key(act), act.ProjectId);
                await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                return;
            case "secret":
                // The secret name is required. The "ok" acknowledges that entry was started, not
                // that a secret was saved.
                servers.StartSecretEntry(Key(act), act.ProjectId, Required(act.SecretName, "secretName"));
                await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                return;
            default:
                throw new ArgumentException(act.Action + " is not an MCP servers page action.");
        }
    }

    /// <summary>Whether a result asked for the page to wait on an authentication that is still running in the background.</summary>
    internal static bool InProgress(CommandResult result)
    {
        // True only when Data is a JSON object whose "inProgress" property is the literal true.
        // For example, {"inProgress":true} gives true, while {"inProgress":"true"}, a missing
        // property, a non-object or null Data give false.
        return result.Data is { ValueKind: JsonValueKind.Object } data
            && data.TryGetProperty("inProgress", out var value)
            && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>Answers a server change with its result and control key.</summary>
    private Task EditAsync(string to, RemoteMessage request, McpEdit edit, CancellationToken cancellationToken)
    {
        // Unlike the other results, this one carries edit.ControlKey, so the page learns the key
        // of a server it just added or updated.
        return ReplyAsync(to, request, "mcp.result", new RemoteMcpResult(edit.Succeeded, edit.Message, edit.ControlKey), cancellationToken);
    }

    /// <summary>Subscribes once to catalog changes and wakes any watchers.</summary>
    private async Task SubscribeAsync(CancellationToken cancellationToken)
    {
        // WaitAsync sits outside the try block: if the wait is cancelled the slot was never taken,
        // so nothing is released.
        await subscribing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Subscribes only while subscription is null, so repeat watch requests reuse one
            // subscription. The callback ignores its argument, wakes the watchers and completes
            // synchronously.
            _ = subscription ?? (subscription = await servers.SubscribeAsync(_ =>
            {
                watch.Changed();
                return ValueTask.CompletedTask;
            }, cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            subscribing.Release();
        }
    }

    /// <summary>
    /// Copies a row view field by field, in the record's positional order.
    /// </summary>
    private static RemoteMcpRow Row(McpServerRowView row) => new(
        row.ControlKey,
        row.Name,
        row.Level,
        row.Store,
        row.OriginLabel,
        row.ConfigurationError,
        row.OverriddenBy,
        row.Transport,
        row.ToolCount,
        row.Status,
        row.Reason,
        row.SignsIn,
        row.SignedIn,
        row.SigningIn,
        row.AccountLabel,
        row.ProjectAccount,
        row.Consent);

    /// <summary>
    /// Reuses Row for the server's state and Log for its log. The shared filter and the catalog
    /// become null when absent, while ProjectFilter is always mapped.
    /// </summary>
    private static RemoteMcpServer Server(McpServerView server)
    {
        return new RemoteMcpServer(
            Row(server.State),
            server.FilePath,
            server.Entry,
            server.LastFailure,
            server.LastFailureAt,
            server.ReconciliationFailure,
            server.Removable,
            server.Enabled,
            server.HasAccounts,
            server.AccountsUnreadable,
            [.. server.Accounts.Select(account => new RemoteMcpAccount(account.Id, account.Label, account.SignedIn, account.SecretsSaved))],
            server.AssignedAccountId,
            [.. server.Secrets.Select(secret => new RemoteMcpSecret(secret.Name, secret.Saved))],
            server.FiltersUnreadable,
            Filter(server.ProjectFilter),
            server.EveryProjectFilter is { } shared ? Filter(shared) : null,
            server.Sessions,
            server.Workers,
            server.Catalog is { } catalog
                ? new RemoteMcpCatalog(
                    catalog.ToolsOffered,
                    catalog.ToolsTotal,
                    catalog.Resources,
                    catalog.ResourceTemplates,
                    catalog.Prompts,
                    new RemoteMcpCapabilities(
                        catalog.Capabilities.Tools,
                        catalog.Capabilities.ToolsListChanged,
                        catalog.Capabilities.Resources,
                        catalog.Capabilities.ResourcesSubscribe,
                        catalog.Capabilities.ResourcesListChanged,
                        catalog.Capabilities.Prompts,
                        catalog.Capabilities.PromptsListChanged,
                        catalog.Capabilities.Completions))
                : null,
            Log(server.Log));
    }

    /// <summary>
    /// Carries over the include and exclude lists as they are.
    /// </summary>
    private static RemoteMcpToolFilter Filter(McpToolFilter filter)
    {
        return new RemoteMcpToolFilter(filter.Include, filter.Exclude);
    }

    /// <summary>
    /// Maps each log line in order and keeps the Dropped value from the view.
    /// </summary>
    private static RemoteMcpLog Log(McpLogView log)
    {
        return new RemoteMcpLog(
            [.. log.Lines.Select(line => new RemoteMcpLogLine(
                line.Sequence,
                line.Timestamp,
                line.Level,
                line.Channel,
                line.OwnerId,
                line.ProjectId,
                line.Text,
                line.Truncated))],
            log.Dropped);
    }

    /// <summary>
    /// Every action aimed at an existing server goes through here, so a missing controlKey always
    /// gives the same message.
    /// </summary>
    private static string Key(RemoteMcpAct act)
    {
        return Required(act.ControlKey, "controlKey");
    }

    /// <summary>
    /// Rejects only null, so an empty string passes.
    /// </summary>
    private static T Required<T>(T value, string name) where T : class
    {
        return value ?? throw new ArgumentException("The action needs " + name + ".");
    }

    /// <summary>
    /// Unwraps a nullable value type, for example a null Enabled throws "The action needs
    /// enabled.", while false passes through.
    /// </summary>
    private static T Value<T>(T? value, string name) where T : struct
    {
        return value ?? throw new ArgumentException("The action needs " + name + ".");
    }

    /// <summary>
    /// request.Id goes back as the correlation id, so the sender can match the reply to its
    /// request.
    /// </summary>
    private Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken)
    {
        return link.SendAsync(to, type, body, request.Id, cancellationToken);
    }
}
