/*
 * Serves the MCP settings pages. It lists the configured servers per project along with the status
 * of their running runtimes, edits the mcpServers object of configuration files, and keeps
 * per-project switches and tool filters in servers.json in the plugin's user folder. Configuration
 * is read again on every query through ServersAsync, which also records that read's problems for
 * Problems. Accounts and secrets go through the account store and the host's secure store and
 * prompts. After each change, Changed is raised and the affected runtimes are retried or given new
 * filters; the gate lock guards the cached state, the problems map and file edits.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The host behind the MCP settings pages and the mcp.servers service: the configured servers of
/// ~/.mcp.json and of each project's .mcp.json with the state of their runtimes, the edits of those
/// files, and the per-project switches and tool filters, which are kept in the plugin's user folder.
/// </summary>
internal sealed partial class McpManagement : IMcpServersHost
{
    private const string StateFile = "servers.json";
    private const string SignInUnavailable = "Interactive sign-in is not available for MCP servers here; add the server's credentials as secrets.";

    private readonly PluginContext context;
    /// <summary>
    /// Supplies the live runtimes on each call; every lookup filters them by control key and
    /// project.
    /// </summary>
    private readonly Func<IEnumerable<McpServerRuntime>> runtimes;
    private readonly McpAccountStore accounts;
    /// <summary>
    /// Guards state, problems and the read-modify-write of configuration files.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Holds the problems of the latest read for each project, with Guid.Empty standing for the
    /// read made without a project.
    /// </summary>
    private readonly Dictionary<Guid, List<McpOriginProblem>> problems = [];
    /// <summary>
    /// The contents of servers.json. State loads it lazily, and SaveStateAsync then changes it in
    /// place.
    /// </summary>
    private JsonObject? state;
    /// <summary>
    /// Counts FilterFor calls, so each filter handed out carries a new version.
    /// </summary>
    private long filterVersion;

    internal McpManagement(PluginContext context, Func<IEnumerable<McpServerRuntime>> runtimes)
    {
        this.context = context;
        this.runtimes = runtimes;
        // The store is given a way to list project ids, and its own changes are passed on as
        // Changed.
        accounts = new McpAccountStore(context.Settings, async token =>
            [.. (await context.Sessions.ListProjectsAsync(false, token).ConfigureAwait(false)).Select(project => project.Id)]);
        accounts.Changed += _ => NotifyChanged();
        // Lines appended to any log are reported by their log key.
        Log.Appended += key => LogAppended?.Invoke(key);
    }

    public event Action? Changed;

    public event Action<string>? LogAppended;

    public event Action<Guid?>? SelectionChanged;

    internal McpServerLog Log { get; } = new();

    public bool HasPluginLog => Log.HasLines(McpServerLog.PluginKey);

    internal void NotifyChanged() => Changed?.Invoke();

    internal void OnSelection(SessionSelection selection) => SelectionChanged?.Invoke(selection.Project.Id);

    internal void OnSettingChanged(PluginSettingChanged change) => accounts.OnSettingChanged(change);

    /// <summary>Writes a line to the plugin's own log, the one the page's Plugin log button opens.</summary>
    internal Task LogAsync(ToolSourceLogLevel level, string text, CancellationToken cancellationToken)
    {
        // The line is appended synchronously under the plugin key with an empty owner, so the
        // returned task is always already complete.
        cancellationToken.ThrowIfCancellationRequested();
        Log.Append(McpServerLog.PluginKey, new ConversationOwner(Guid.Empty), null, new ToolSourceLogEntry("plugin", level, DateTimeOffset.UtcNow, text));
        return Task.CompletedTask;
    }

    public void LogFailure(string operation, Exception error) =>
        _ = LogAsync(ToolSourceLogLevel.Error, $"Failed while {operation}: {error.Message}", CancellationToken.None);

    public McpServerLogPage ReadLog(string key, Guid? projectId) => Log.Read(key, projectId);

    public Task RevealPromptsAsync(CancellationToken cancellationToken) => context.Ui.RevealPromptsAsync(cancellationToken);

    public Task<IReadOnlyList<ProjectSnapshot>> ListProjectsAsync(CancellationToken cancellationToken) =>
        context.Sessions.ListProjectsAsync(false, cancellationToken);

    public async Task<Guid?> SelectedProjectAsync(CancellationToken cancellationToken)
    {
        SessionSelection? selection = await context.Sessions.GetSelectionAsync(cancellationToken).ConfigureAwait(false);
        return selection?.Project?.Id;
    }

    public IReadOnlyList<McpOriginProblem> Problems(Guid? projectId = null)
    {
        // Returns a copy taken under the lock; a project that has not been read gives an empty
        // list.
        lock (gate) return problems.TryGetValue(projectId ?? Guid.Empty, out var found) ? [.. found] : [];
    }

    /// <summary>The servers a project sees, winners and the entries they override; with no project, the global ones.</summary>
    public async Task<IReadOnlyList<McpServerRowState>> RowsAsync(Guid? projectId, CancellationToken cancellationToken)
    {
        List<McpServerRowState> rows = [];
        // Rows are built one at a time, and each RowAsync with a project reads the configuration
        // again to find overrides.
        foreach (McpConfiguredServer server in await ServersAsync(projectId, cancellationToken).ConfigureAwait(false))
            rows.Add(await RowAsync(server, projectId, cancellationToken).ConfigureAwait(false));
        return rows;
    }

    public async Task<McpServerDetails> DetailsAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken)
    {
        // An unknown control key yields null.
        if (await FindAsync(controlKey, projectId, cancellationToken).ConfigureAwait(false) is not { } server) return null!;
        McpServerRowState row = await RowAsync(server, projectId, cancellationToken).ConfigureAwait(false);
        McpServerRuntime[] running = Running(controlKey, projectId);
        McpAccounts? saved = null;
        bool unreadable = false;
        // A read that throws leaves saved null. AccountsUnreadable is set whenever saved is null,
        // including when no record comes back at all.
        try { saved = await accounts.ReadAsync(controlKey, cancellationToken).ConfigureAwait(false); }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { }
        unreadable = saved is null;
        // A project's own assignment wins over the user-wide account. With project P assigned "b"
        // and User "a", P resolves to "b" and every other project to "a".
        string? assignedAccount = projectId is { } assigned && saved is not null && saved.Projects.TryGetValue(assigned, out string? id) ? id : saved?.User;
        List<McpSecretDetails> secrets = [];
        // Each secret reports whether the secure store holds a non-empty value under that secret's
        // key for the resolved account.
        foreach (string name in server.SecretNames)
            secrets.Add(new McpSecretDetails(name, await SavedAsync(server.SecretKey(name, assignedAccount), cancellationToken).ConfigureAwait(false)));
        McpServerRuntime? first = running.FirstOrDefault();
        // The catalog, tool counts and last failure come from the first running runtime only.
        McpRuntimeCatalogs? catalogs = first?.Catalogs;
        return new McpServerDetails(controlKey, server.Config.Name, server.Level, server.Store, server.StoreLabel)
        {
            FilePath = server.FilePath,
            Entry = server.Entry,
            State = row,
            LastFailure = first?.LastFailure?.Reason,
            LastFailureAt = first?.LastFailure?.At,
            ConfigurationError = server.Config.Error,
            OverriddenBy = row.Row.OverriddenBy,
            Removable = server.Store is McpStore.UserFile or McpStore.RepositoryFile,
            Enabled = projectId is not { } project || !Disabled(controlKey, project),
            HasAccounts = saved is { Accounts.Count: > 1 },
            AccountsUnreadable = unreadable,
            Accounts = saved is null ? [] : [.. saved.Accounts.Select(account => new McpAccountDetails(account.Id, account.Label, null, null))],
            AssignedAccountId = assignedAccount,
            Secrets = secrets,
            ProjectFilter = projectId is { } filtered ? Filter(controlKey, filtered) ?? McpToolFilterRule.All : McpToolFilterRule.All,
            EveryProjectFilter = Filter(controlKey, null) ?? McpToolFilterRule.All,
            Sessions = [.. running.Where(runtime => runtime.Definition.OwnerKind != ConversationKind.Worker).Select(runtime => runtime.Definition.Owner.Id.ToString())],
            Workers = running.Count(runtime => runtime.Definition.OwnerKind == ConversationKind.Worker),
            Catalog = catalogs is null ? null : new McpCatalogDetails(first!.ToolCounts.Offered, first.ToolCounts.Defined,
                catalogs.Resources.Items.Count, catalogs.Templates.Items.Count, catalogs.Prompts.Items.Count, catalogs.Capabilities),
            Log = Log.Read(controlKey, projectId)
        };
    }

    public async Task<McpEditResult> AddAsync(Guid? projectId, string name, JsonElement entry, CancellationToken cancellationToken)
    {
        // A project's file lives in its working directory; with no project, FileOf is given no
        // folder.
        string? folder = projectId is { } project ? (await context.Sessions.GetProjectAsync(project, cancellationToken).ConfigureAwait(false)).WorkingDirectory : null;
        string path = McpPlugin.FileOf(folder);
        // The entry is validated before the file is touched, so an invalid entry leaves the file
        // unchanged.
        if (McpConfiguration.ParseOrError(name, entry).Error is { } error) return new McpEditResult(false, error);
        bool added = Edit(path, servers =>
        {
            if (servers.ContainsKey(name)) return false;
            servers[name] = JsonNode.Parse(entry.GetRawText());
            return true;
        });
        // Edit returns false only when the name already exists, and in that case nothing is
        // written.
        if (!added) return new McpEditResult(false, $"A server named {name} is already configured in {path}.");
        NotifyChanged();
        // The result carries the new entry's identity, built from its level's origin, the project
        // id (or Guid.Empty) and its name.
        return new McpEditResult(true, $"Added {name}.", McpConfiguration.Identity(McpConfiguration.Origin(projectId is null ? McpLevel.Global : McpLevel.Project), projectId ?? Guid.Empty, name));
    }

    public async Task<McpEditResult> UpdateAsync(string controlKey, string name, JsonElement entry, CancellationToken cancellationToken)
    {
        // Looked up across every project, since only the control key is known here.
        if (await FindAsync(controlKey, null, cancellationToken).ConfigureAwait(false) is not { } server)
            return new McpEditResult(false, "The server is no longer configured.");
        if (McpConfiguration.ParseOrError(name, entry).Error is { } error) return new McpEditResult(false, error);
        bool updated = Edit(server.FilePath, servers =>
        {
            // A rename is refused when the new name is already taken. Removing the old name before
            // adding the new one lets a rename happen in a single write.
            if (name != server.Config.Name && servers.ContainsKey(name)) return false;
            servers.Remove(server.Config.Name);
            servers[name] = JsonNode.Parse(entry.GetRawText());
            return true;
        });
        if (!updated) return new McpEditResult(false, $"A server named {name} is already configured in {server.FilePath}.");
        NotifyChanged();
        return new McpEditResult(true, $"Saved {name}.", McpConfiguration.Identity(server.Origin, server.ProjectId ?? Guid.Empty, name));
    }

    public async Task<CommandResult> RemoveAsync(string controlKey, CancellationToken cancellationToken)
    {
        if (await FindAsync(controlKey, null, cancellationToken).ConfigureAwait(false) is not { } server)
            return new CommandResult(false, "The server is no longer configured.");
        // Nothing is written when the name is already gone, and the removal is still reported as
        // done.
        Edit(server.FilePath, servers => servers.Remove(server.Config.Name));
        NotifyChanged();
        return new CommandResult(true, $"Removed {server.Config.Name}.");
    }

    public async Task<CommandResult> SetEnabledAsync(string controlKey, Guid projectId, bool enabled, CancellationToken cancellationToken)
    {
        await SaveStateAsync(root =>
        {
            // The disabled section maps a control key to the ids of the projects, in the default
            // Guid format, where the server is off.
            JsonObject disabled = Section(root, "disabled");
            JsonArray projects = disabled[controlKey] as JsonArray ?? [];
            // The id is removed first and added back only when disabling, so it is never listed
            // twice.
            projects.Remove(projects.FirstOrDefault(node => node?.GetValue<string>() == projectId.ToString()));
            if (!enabled) projects.Add(projectId.ToString());
            // An empty list is stored as null. DeepClone gives a node with no parent, because a
            // System.Text.Json node that already belongs to an object cannot be assigned again.
            disabled[controlKey] = projects.Count == 0 ? null : projects.DeepClone();
        }, cancellationToken).ConfigureAwait(false);
        // The project's running runtimes are retried so they see the new switch.
        foreach (McpServerRuntime runtime in Running(controlKey, projectId)) runtime.Retry();
        NotifyChanged();
        return new CommandResult(true, enabled ? "The server is used in this project." : "The server is not used in this project; it stops when its sessions restart it.");
    }

    public Task<CommandResult> RetryAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken)
    {
        McpServerRuntime[] running = Running(controlKey, projectId);
        foreach (McpServerRuntime runtime in running) runtime.Retry();
        // Fails when no runtime matches, since then there is nothing to retry.
        return Task.FromResult(running.Length == 0
            ? new CommandResult(false, "The server is not running in any session; it starts with the next session that uses it.")
            : new CommandResult(true, "Retrying."));
    }

    public async Task<CommandResult> SaveFilterAsync(string controlKey, Guid? projectId, McpToolFilterRule rule, CancellationToken cancellationToken)
    {
        // An empty rule clears the key. Otherwise the include and exclude lists are stored under
        // the control key alone, or under the control key, a slash and the project id in N format.
        await SaveStateAsync(root => Section(root, "filters")[FilterKey(controlKey, projectId)] = rule.IsEmpty ? null
            : new JsonObject { ["include"] = new JsonArray([.. rule.Include.Select(item => JsonValue.Create(item))]), ["exclude"] = new JsonArray([.. rule.Exclude.Select(item => JsonValue.Create(item))]) },
            cancellationToken).ConfigureAwait(false);
        // With no project, every runtime of the server gets a new filter, each resolved for its
        // own project.
        foreach (McpServerRuntime runtime in Running(controlKey, projectId)) runtime.SetFilter(FilterFor(controlKey, runtime.Definition.ProjectId));
        NotifyChanged();
        return new CommandResult(true, "Saved the tool filters: " + rule.Describe() + ".");
    }

    /// <summary>The filter a runtime applies: its project's own, else the every-project one.</summary>
    internal McpToolFilter FilterFor(string controlKey, Guid projectId) =>
        new(Filter(controlKey, projectId) ?? Filter(controlKey, null) ?? McpToolFilterRule.All, Interlocked.Increment(ref filterVersion));

    internal bool Disabled(string controlKey, Guid projectId)
    {
        // State is fetched before taking the lock because it may read the file; the lookup itself
        // runs under the lock.
        JsonObject root = State();
        lock (gate)
            return root["disabled"]?[controlKey] is JsonArray projects && projects.Any(node => node?.GetValue<string>() == projectId.ToString());
    }

    public Task<CommandResult> ChooseAccountAsync(string controlKey, Guid? projectId, string accountId, CancellationToken cancellationToken) =>
        AccountActionAsync(() => accounts.AssignAsync(controlKey, projectId, accountId, cancellationToken), "Chose the account.");

    public Task<CommandResult> CreateAccountAsync(string controlKey, string label, Guid? assignTo, CancellationToken cancellationToken) =>
        AccountActionAsync(async () =>
        {
            // The new account is assigned only when a project is given. A failure in either step
            // becomes a failed result.
            McpAccount created = await accounts.CreateAsync(controlKey, label, cancellationToken).ConfigureAwait(false);
            if (assignTo is { } project) await accounts.AssignAsync(controlKey, project, created.Id, cancellationToken).ConfigureAwait(false);
        }, "Created the account.");

    public Task<CommandResult> RenameAccountAsync(string controlKey, string accountId, string label, CancellationToken cancellationToken) =>
        AccountActionAsync(() => accounts.RenameAsync(controlKey, accountId, label, cancellationToken), "Renamed the account.");

    public Task<CommandResult> RemoveAccountAsync(string controlKey, string accountId, CancellationToken cancellationToken) =>
        AccountActionAsync(() => accounts.RemoveAsync(controlKey, accountId, cancellationToken), "Removed the account.");

    public async Task<IReadOnlyList<string>> ProjectsUsingAccountAsync(string controlKey, string accountId, CancellationToken cancellationToken)
    {
        // With no accounts record, no project uses the account.
        if (await accounts.ReadAsync(controlKey, cancellationToken).ConfigureAwait(false) is not { } saved) return [];
        List<string> names = [];
        foreach (ProjectSnapshot project in await context.Sessions.ListProjectsAsync(false, cancellationToken).ConfigureAwait(false))
            if (saved.Projects.TryGetValue(project.Id, out string? id) && id == accountId) names.Add(project.Name);
        return names;
    }

    /// <summary>The interactive sign-in is not part of this plugin (see McpOAuthCoordinator): asking for one says so.</summary>
    public Task<CommandResult> SignInAsync(string controlKey, Guid? projectId) => Task.FromResult(new CommandResult(false, SignInUnavailable));

    /// <summary>
    /// The presenter and token are ignored; this overload gives the same refusal as the public one.
    /// </summary>
    internal Task<CommandResult> SignInAsync(string controlKey, Guid? projectId, IAuthorizationPresenter presenter, CancellationToken cancellationToken) =>
        SignInAsync(controlKey, projectId);

    /// <summary>
    /// Does nothing, since no sign-in is ever started.
    /// </summary>
    public void CancelSignIn(string controlKey, Guid? projectId) { }

    public Task<CommandResult> SignOutAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken) =>
        Task.FromResult(new CommandResult(false, SignInUnavailable));

    /// <summary>Recording the decision on a running server's consent subject lets it start, or keeps it stopped.</summary>
    public async Task<CommandResult> AllowAsync(string controlKey, Guid projectId, bool granted, CancellationToken cancellationToken)
    {
        // Distinct keeps a subject shared by several sessions from being recorded twice. Runtimes
        // that are not awaiting consent add nothing.
        ConsentSubject[] subjects = [.. Running(controlKey, projectId).Select(runtime => runtime.AwaitingSubject).OfType<ConsentSubject>().Distinct()];
        if (subjects.Length == 0) return new CommandResult(false, "The server is not waiting for approval in any session of this project.");
        foreach (ConsentSubject subject in subjects)
            await context.Prompts.RecordConsentAsync(subject, granted, cancellationToken).ConfigureAwait(false);
        // Every matching runtime is retried so each sees the recorded decision.
        foreach (McpServerRuntime runtime in Running(controlKey, projectId)) runtime.Retry();
        NotifyChanged();
        return new CommandResult(true, granted ? "Allowed." : "Not allowed.");
    }

    /// <summary>
    /// Uses the plugin's lifetime token, so the prompt is cancelled along with the plugin.
    /// </summary>
    public Task<CommandResult> EnterSecretAsync(string controlKey, Guid? projectId, string name) =>
        EnterSecretAsync(controlKey, projectId, name, context.Lifetime);

    /// <summary>The host's secret prompt saves the value under the key the server's secret resolver reads.</summary>
    internal async Task<CommandResult> EnterSecretAsync(string controlKey, Guid? projectId, string name, CancellationToken cancellationToken)
    {
        if (await FindAsync(controlKey, projectId, cancellationToken).ConfigureAwait(false) is not { } server)
            return new CommandResult(false, "The server is no longer configured.");
        string? account = null;
        // If the account cannot be resolved, the secret key is built with no account.
        try { account = (await accounts.ResolveAsync(controlKey, projectId, cancellationToken).ConfigureAwait(false)).Account?.Id; }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { }
        SecretResult result = await context.Prompts.EnterSecretAsync(
            new SecretPrompt($"{server.Config.Name}: {name}", $"The value of {name} for the MCP server {server.Config.Name}.", server.SecretKey(name, account)),
            cancellationToken).ConfigureAwait(false);
        // When the user does not save, the runtimes are left untouched.
        if (!result.Saved) return new CommandResult(false, $"{name} was not saved.");
        foreach (McpServerRuntime runtime in Running(controlKey, projectId)) runtime.Retry();
        NotifyChanged();
        return new CommandResult(true, $"Saved {name}.");
    }

    private async Task<CommandResult> AccountActionAsync(Func<Task> action, string done)
    {
        // Known store errors become a failed result carrying their message; any other exception
        // propagates.
        try { await action().ConfigureAwait(false); }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            return new CommandResult(false, error.Message);
        }
        NotifyChanged();
        return new CommandResult(true, done);
    }

    private async Task<bool> SavedAsync(string key, CancellationToken cancellationToken)
    {
        // An empty stored value counts as not saved, just like a missing key.
        try { return (await context.SecureStore.ReadAsync(key, cancellationToken).ConfigureAwait(false)).Length != 0; }
        catch (Exception error) when (error is KeyNotFoundException or IOException or InvalidOperationException) { return false; }
    }

    private async Task<McpServerRowState> RowAsync(McpConfiguredServer server, Guid? projectId, CancellationToken cancellationToken)
    {
        McpServerRuntime[] running = Running(server.ControlKey, projectId);
        // An entry can be overridden only when a project is given; the effective set for that
        // project's servers says which entry overrides this one.
        McpOverride? overriding = projectId is { } project ? McpEffectiveSet.For(await ServersAsync(projectId, cancellationToken).ConfigureAwait(false), project).Overridden.GetValueOrDefault(server.ControlKey) : null;
        // The status is chosen in this order: a configuration error, then an override, then the
        // project switch, then no runtime, and only after that the first runtime's state together
        // with the first non-null diagnostic across all runtimes. A disabled server with a broken
        // entry therefore shows Failed.
        McpServerRow row = new(server.ControlKey, server.Config.Name, server.Level, server.Store, server.StoreLabel, server.Config.Error,
            overriding!, server.Config.Type, running.FirstOrDefault()?.ToolCounts.Offered);
        (McpServerStatus status, string? reason) = server.Config.Error is { } error ? (McpServerStatus.Failed, error)
            : overriding is not null ? (McpServerStatus.Overridden, null)
            : projectId is { } shown && Disabled(server.ControlKey, shown) ? (McpServerStatus.Disabled, null)
            : running.Length == 0 ? (McpServerStatus.NotRunning, null)
            : (StatusOf(running[0].State), running.Select(runtime => runtime.Diagnostic).FirstOrDefault(text => text is not null));
        string? label = null;
        bool assigned = false;
        try
        {
            // Account errors leave the label empty and the row unassigned rather than failing the
            // whole row.
            McpAccountResolution account = await accounts.ResolveAsync(server.ControlKey, projectId, cancellationToken).ConfigureAwait(false);
            label = account.Account?.Label;
            assigned = account.Assigned;
        }
        catch (Exception failure) when (failure is InvalidOperationException or InvalidDataException) { }
        // Sign-in applies only to non-stdio servers whose auth mode is not "none". Consent is
        // shown only for repository files: NotDecided while awaiting approval, nothing when no
        // runtime runs, and Approved otherwise.
        return new McpServerRowState(row, status, reason)
        {
            SignsIn = server.Config.Type != "stdio" && server.Config.AuthMode != "none",
            SignedIn = false,
            AccountLabel = label,
            ProjectAccount = assigned,
            Consent = server.Store == McpStore.RepositoryFile
                ? status == McpServerStatus.ApprovalRequired ? McpConsentDecision.NotDecided : running.Length == 0 ? null : McpConsentDecision.Approved
                : null
        };
    }

    /// <summary>The servers page's word for a runtime's state.</summary>
    internal static McpServerStatus StatusOf(McpRuntimeState state) => state switch
    {
        McpRuntimeState.Connected => McpServerStatus.Connected,
        McpRuntimeState.Ready => McpServerStatus.Ready,
        McpRuntimeState.Connecting => McpServerStatus.Connecting,
        McpRuntimeState.AwaitingAuthentication => McpServerStatus.SignInRequired,
        McpRuntimeState.AwaitingConsent => McpServerStatus.ApprovalRequired,
        McpRuntimeState.Failed => McpServerStatus.Failed,
        McpRuntimeState.Disabled => McpServerStatus.Disabled,
        _ => McpServerStatus.NotRunning
    };

    /// <summary>
    /// A null project matches the server's runtimes in every project.
    /// </summary>
    private McpServerRuntime[] Running(string controlKey, Guid? projectId) =>
        [.. runtimes().Where(runtime => runtime.Definition.Identity == controlKey && (projectId is null || runtime.Definition.ProjectId == projectId))];

    /// <summary>Reads the files again, keeping the problems of this read for the page.</summary>
    private async Task<IReadOnlyList<McpConfiguredServer>> ServersAsync(Guid? projectId, CancellationToken cancellationToken)
    {
        // A project's working directory selects its file; with no project, Configured is given no
        // folder.
        string? folder = projectId is { } project ? (await context.Sessions.GetProjectAsync(project, cancellationToken).ConfigureAwait(false)).WorkingDirectory : null;
        List<McpOriginProblem> found = [];
        McpConfiguredServer[] servers = [.. McpPlugin.Configured(folder, projectId ?? Guid.Empty, found)];
        // Each read replaces the earlier problems for that project, so Problems reports only the
        // latest read.
        lock (gate) problems[projectId ?? Guid.Empty] = found;
        return servers;
    }

    /// <summary>A server by its control key: among the project's servers, else among every project's.</summary>
    private async Task<McpConfiguredServer?> FindAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken)
    {
        // With no project, the servers read without a project are searched first, then each
        // project's in listing order; the first match wins.
        IEnumerable<Guid?> projects = projectId is not null ? [projectId]
            : [null, .. (await context.Sessions.ListProjectsAsync(false, cancellationToken).ConfigureAwait(false)).Select(project => (Guid?)project.Id)];
        foreach (Guid? project in projects)
            if ((await ServersAsync(project, cancellationToken).ConfigureAwait(false)).FirstOrDefault(server => server.ControlKey == controlKey) is { } server)
                return server;
        return null;
    }

    /// <summary>Changes the mcpServers object of a configuration file, keeping the rest of the file.</summary>
    private bool Edit(string path, Func<JsonObject, bool> change)
    {
        lock (gate)
        {
            // A missing file starts from an empty object, and a root that is not an object is
            // replaced by one.
            JsonObject root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : [];
            JsonObject servers = Section(root, "mcpServers");
            // When the change declines, nothing is written and the file stays as it was.
            if (!change(servers)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole document is written back indented, keeping every member other than
            // mcpServers.
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
    }

    /// <summary>
    /// Returns the named object, creating it when the member is missing or holds something other
    /// than an object.
    /// </summary>
    private static JsonObject Section(JsonObject root, string name)
    {
        if (root[name] is JsonObject found) return found;
        JsonObject created = [];
        root[name] = created;
        return created;
    }

    /// <summary>
    /// With a project, the key is the control key, a slash and the project id as 32 hex digits;
    /// without one, it is the control key alone.
    /// </summary>
    private static string FilterKey(string controlKey, Guid? projectId) => projectId is { } project ? controlKey + "/" + project.ToString("N") : controlKey;

    private McpToolFilterRule? Filter(string controlKey, Guid? projectId)
    {
        JsonObject root = State();
        lock (gate)
        {
            if (root["filters"]?[FilterKey(controlKey, projectId)] is not JsonObject rule) return null;
            return new McpToolFilterRule(
                [.. (rule["include"] as JsonArray ?? []).Select(node => node!.GetValue<string>())],
                [.. (rule["exclude"] as JsonArray ?? []).Select(node => node!.GetValue<string>())]);
        }
    }

    private JsonObject State()
    {
        lock (gate)
        {
            // The lock guards only the cached reference, and the file is read outside it. If two
            // callers race, ??= keeps whichever result is stored first.
            if (state is not null) return state;
        }
        string path = Path.Combine(context.DataStore.GetUserDirectoryAsync().GetAwaiter().GetResult(), StateFile);
        JsonObject read;
        // Unparsable JSON starts from an empty state, which the next save then writes over the
        // file.
        try { read = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : []; }
        catch (JsonException) { read = []; }
        lock (gate) return state ??= read;
    }

    private async Task SaveStateAsync(Action<JsonObject> change, CancellationToken cancellationToken)
    {
        string path = Path.Combine(await context.DataStore.GetUserDirectoryAsync(cancellationToken).ConfigureAwait(false), StateFile);
        JsonObject root = State();
        string text;
        lock (gate)
        {
            // The change and its serialization run under the lock so no other change interleaves;
            // the file is written after the lock is released.
            change(root);
            text = root.ToJsonString();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, text, cancellationToken).ConfigureAwait(false);
    }
}
