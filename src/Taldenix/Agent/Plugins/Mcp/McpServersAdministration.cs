/*
 * Serves the MCP servers administration page by forwarding each request to one shared
 * McpManagement and turning its internal records into the contract view types through the static
 * Row, Filter, Catalog and Log helpers. Change notification works through Subscription: it hooks
 * the management's Changed event and its log's Appended event into a one-slot channel, and a
 * background loop drains that channel into the caller's callback. Secret entry runs detached under
 * the host lifetime token, and its outcome is written to the management log instead of being
 * returned.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Sdk;
using Taldenix.Mcp.Contracts;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Borrows the plugin from the UI host: every request lands on the shared instance, and the rows
/// come from it alone — the port never reads a file or the protected store itself.
/// </summary>
internal sealed class McpServersAdministration : IMcpServersAdministration
{
    private readonly McpManagement management;
    /// <summary>
    /// Host lifetime token: subscriptions link their stop token to it, and detached secret entry
    /// runs under it, so both end at shutdown.
    /// </summary>
    private readonly CancellationToken lifetime;

    public McpServersAdministration(McpManagement management, CancellationToken lifetime)
    {
        this.management = management;
        this.lifetime = lifetime;
    }

    /// <summary>
    /// The caller's token is checked only here and is not handed to the subscription, which lasts
    /// until it is disposed or the host lifetime ends; the returned ValueTask is already completed.
    /// </summary>
    public ValueTask<IAsyncDisposable> SubscribeAsync(Func<CancellationToken, ValueTask> changed, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IAsyncDisposable>(new Subscription(management, changed, lifetime));
    }

    /// <summary>
    /// The state change and every appended line from subscription onward both republish; bursts
    /// collapse into a single pending notification.
    /// </summary>
    private sealed class Subscription : IAsyncDisposable
    {
        private readonly McpManagement management;
        private readonly CancellationTokenSource stop;
        private readonly Task watching;
        /// <summary>
        /// One slot with DropOldest means a write never waits, and a new write replaces any
        /// notification still pending. So a burst of, say, five events while the callback runs
        /// yields only one further callback.
        /// </summary>
        private readonly Channel<bool> changes = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

        internal Subscription(McpManagement management, Func<CancellationToken, ValueTask> changed, CancellationToken lifetime)
        {
            this.management = management;
            // Cancelled by DisposeAsync or by the end of the host lifetime, whichever comes first.
            stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // Handlers are attached before the loop starts, and events raised in between wait in
            // the channel slot, so none are lost at startup.
            management.Changed += Changed;
            management.Log.Appended += LogAppended;
            watching = WatchAsync(changed);
        }

        private void Changed()
        {
            changes.Writer.TryWrite(true);
        }

        /// <summary>
        /// The key is ignored, so a line appended to any server's log triggers a republish.
        /// </summary>
        private void LogAppended(string key)
        {
            Changed();
        }

        /// <summary>
        /// Callbacks run one at a time because each is awaited before the next read. An exception
        /// from the callback, other than cancellation after stop, ends the loop and faults the
        /// watching task.
        /// </summary>
        private async Task WatchAsync(Func<CancellationToken, ValueTask> changed)
        {
            try
            {
                await foreach (var _ in changes.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
                {
                    await changed(stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Disposal or the end of the host's lifetime, which is shutdown rather than a failure.
            }
        }

        /// <summary>
        /// Handlers are detached first so nothing more is written, then the loop is cancelled and
        /// awaited, so the callback is no longer running when this returns.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            management.Changed -= Changed;
            management.Log.Appended -= LogAppended;
            await stop.CancelAsync().ConfigureAwait(false);
            try
            {
                // A fault from the callback surfaces here and is rethrown to the disposer.
                await watching.ConfigureAwait(false);
            }
            finally
            {
                // Runs even when the loop faulted, so the linked source never outlives the
                // subscription.
                stop.Dispose();
            }
        }
    }

    /// <summary>
    /// The rows, and every configured origin the loader could not read, edit or remove.
    /// </summary>
    public async Task<McpServersPage> ReadAsync(Guid? projectId, CancellationToken cancellationToken)
    {
        // Rows and problems are fetched by two separate calls, and the problems are copied field
        // by field into contract views.
        var rows = await management.RowsAsync(projectId, cancellationToken).ConfigureAwait(false);
        var problems = management.Problems(projectId)
            .Select(problem => new McpOriginProblemView(problem.DisplayName, problem.FilePath, problem.Problem))
            .ToArray();
        // HasPluginLog passes through, so the page can tell whether a plugin-wide log exists.
        return new McpServersPage(rows.Select(Row).ToArray(), problems, management.HasPluginLog);
    }

    public async Task<McpServerView> ReadServerAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken)
    {
        // When the management finds nothing for the key in this scope, the view is null rather
        // than an exception.
        var details = await management.DetailsAsync(controlKey, projectId, cancellationToken).ConfigureAwait(false);
        // EveryProjectFilter and Catalog are optional, and their null is kept as null instead of
        // being mapped.
        return details is null
            ? null
            : new McpServerView(Row(details.State), details.FilePath, details.Entry, details.LastFailure, details.LastFailureAt,
                details.ReconciliationFailure, details.Removable, details.Enabled,
                details.HasAccounts, details.AccountsUnreadable,
                details.Accounts.Select(account => new McpAccountView(account.Id, account.Label, account.SignedIn, account.SecretsSaved)).ToArray(),
                details.AssignedAccountId,
                details.Secrets.Select(secret => new McpSecretView(secret.Name, secret.Saved)).ToArray(),
                details.FiltersUnreadable,
                Filter(details.ProjectFilter),
                details.EveryProjectFilter is null ? null : Filter(details.EveryProjectFilter),
                details.Sessions, details.Workers,
                details.Catalog is null ? null : Catalog(details.Catalog),
                Log(details.Log));
    }

    public Taldenix.Mcp.Contracts.McpLogView ReadLog(string key, Guid? projectId)
    {
        // A synchronous read that maps one page of the management log through the same Log helper
        // used for server details.
        return Log(management.Log.Read(key, projectId));
    }

    public async Task<McpEdit> AddAsync(Guid? projectId, string name, JsonElement entry, CancellationToken cancellationToken)
    {
        // Only the success flag, message and resulting control key reach the page; the control key
        // identifies the added server in later calls.
        var result = await management.AddAsync(projectId, name, entry, cancellationToken).ConfigureAwait(false);
        return new McpEdit(result.Succeeded, result.Message, result.ControlKey);
    }

    public async Task<McpEdit> UpdateAsync(string controlKey, string name, JsonElement entry, CancellationToken cancellationToken)
    {
        // Same mapping as AddAsync, so the page reads the control key from the result after a
        // rename.
        var result = await management.UpdateAsync(controlKey, name, entry, cancellationToken).ConfigureAwait(false);
        return new McpEdit(result.Succeeded, result.Message, result.ControlKey);
    }

    public Task<CommandResult> RemoveAsync(string controlKey, CancellationToken cancellationToken)
    {
        return management.RemoveAsync(controlKey, cancellationToken);
    }

    public Task<CommandResult> SetEnabledAsync(string controlKey, Guid projectId, bool enabled, CancellationToken cancellationToken)
    {
        return management.SetEnabledAsync(controlKey, projectId, enabled, cancellationToken);
    }

    public Task<CommandResult> RetryAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken)
    {
        return management.RetryAsync(controlKey, projectId, cancellationToken);
    }

    public Task<CommandResult> AllowAsync(string controlKey, Guid projectId, bool granted, CancellationToken cancellationToken)
    {
        return management.AllowAsync(controlKey, projectId, granted, cancellationToken);
    }

    public Task<CommandResult> SaveFilterAsync(string controlKey, Guid? projectId, Taldenix.Mcp.Contracts.McpToolFilter filter, CancellationToken cancellationToken)
    {
        // Include and exclude lists are copied from the contract filter into the internal rule
        // type; nothing else is converted.
        return management.SaveFilterAsync(controlKey, projectId, new McpToolFilterRule(filter.Include, filter.Exclude), cancellationToken);
    }

    public Task<CommandResult> ChooseAccountAsync(string controlKey, Guid? projectId, string accountId, CancellationToken cancellationToken)
    {
        return management.ChooseAccountAsync(controlKey, projectId, accountId, cancellationToken);
    }

    public Task<CommandResult> CreateAccountAsync(string controlKey, string label, Guid? assignTo, CancellationToken cancellationToken)
    {
        return management.CreateAccountAsync(controlKey, label, assignTo, cancellationToken);
    }

    public Task<CommandResult> RenameAccountAsync(string controlKey, string accountId, string label, CancellationToken cancellationToken)
    {
        return management.RenameAccountAsync(controlKey, accountId, label, cancellationToken);
    }

    public Task<CommandResult> RemoveAccountAsync(string controlKey, string accountId, CancellationToken cancellationToken)
    {
        return management.RemoveAccountAsync(controlKey, accountId, cancellationToken);
    }

    public Task<IReadOnlyList<string>> ProjectsUsingAccountAsync(string controlKey, string accountId, CancellationToken cancellationToken)
    {
        return management.ProjectsUsingAccountAsync(controlKey, accountId, cancellationToken);
    }

    public Task<CommandResult> SignInAsync(string controlKey, Guid? projectId, IAuthorizationPresenter presenter, CancellationToken cancellationToken)
    {
        return management.SignInAsync(controlKey, projectId, presenter, cancellationToken);
    }

    public void CancelSignIn(string controlKey, Guid? projectId)
    {
        management.CancelSignIn(controlKey, projectId);
    }

    public Task<CommandResult> SignOutAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken)
    {
        return management.SignOutAsync(controlKey, projectId, cancellationToken);
    }

    /// <summary>
    /// Returns immediately and discards the task. Entry uses the host lifetime rather than a
    /// request token, so it outlives the page call, and its result shows up only in the management
    /// log.
    /// </summary>
    public void StartSecretEntry(string controlKey, Guid? projectId, string name)
    {
        _ = EnterSecretAsync(controlKey, projectId, name);
    }

    private async Task EnterSecretAsync(string controlKey, Guid? projectId, string name)
    {
        try
        {
            var result = await management.EnterSecretAsync(controlKey, projectId, name, lifetime).ConfigureAwait(false);
            // A refusal is logged as a warning, with a fixed message when the management supplies
            // none.
            if (!result.Succeeded)
            {
                await management.LogAsync(ToolSourceLogLevel.Warn,
                    result.Message ?? "Secret entry was refused.", lifetime).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or ArgumentException)
        {
            // Logged with CancellationToken.None so the error is still recorded when the lifetime
            // is already cancelled. Only I/O, invalid-operation and argument exceptions are caught
            // here.
            await management.LogAsync(ToolSourceLogLevel.Error, "Secret entry failed: " + error.Message, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    private static McpServerRowView Row(McpServerRowState state)
    {
        // Level and Store become text via ToString. The override note and the consent text are
        // formatted through McpServersText only when those values are present, and are otherwise
        // null.
        return new McpServerRowView(state.Row.ControlKey, state.Row.Name, state.Row.Level.ToString(), state.Row.Store.ToString(), state.Row.OriginLabel, state.Row.ConfigurationError,
            state.Row.OverriddenBy is { } overriding ? McpServersText.OverriddenBy(overriding, overriding.Level.ToString()) : null, state.Row.Transport, state.Row.ToolCount, McpServersText.Status(state.Status), state.Reason,
            state.SignsIn, state.SignedIn, state.SigningIn, state.AccountLabel, state.ProjectAccount, state.Consent is { } decision ? McpServersText.Consent(decision) : null);
    }

    private static Taldenix.Mcp.Contracts.McpToolFilter Filter(McpToolFilterRule rule)
    {
        return new Taldenix.Mcp.Contracts.McpToolFilter(rule.Include, rule.Exclude);
    }

    private static McpCatalogView Catalog(McpCatalogDetails catalog)
    {
        // Flattens the capability flags into their own view beside the tool, resource and prompt
        // counts; ToolsOffered and ToolsTotal are both carried.
        return new McpCatalogView(catalog.ToolsOffered, catalog.ToolsTotal, catalog.Resources, catalog.ResourceTemplates, catalog.Prompts,
            new McpCapabilitiesView(catalog.Capabilities.Tools, catalog.Capabilities.ToolsListChanged, catalog.Capabilities.Resources,
                catalog.Capabilities.ResourcesSubscribe, catalog.Capabilities.ResourcesListChanged, catalog.Capabilities.Prompts,
                catalog.Capabilities.PromptsListChanged, catalog.Capabilities.Completions));
    }

    private static Taldenix.Mcp.Contracts.McpLogView Log(McpServerLogPage page)
    {
        // A line without an owner gets a null owner id, and the page's Dropped value is carried
        // alongside the mapped lines.
        return new Taldenix.Mcp.Contracts.McpLogView(page.Lines.Select(line => new McpLogLineView(
            line.Sequence, line.Timestamp, line.Level.ToString(), line.Channel,
            line.Owner?.Id, line.ProjectId, line.Text, line.Truncated)).ToArray(), page.Dropped);
    }
}
