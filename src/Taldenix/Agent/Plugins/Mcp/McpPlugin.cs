/*
 * Runs MCP servers per session and publishes their tools and a shared resources tool. OnLoad
 * builds the shared OAuth, consent, resource and catalog-cache services, registers the "mcp" tool
 * source, exports administration, and subscribes to settings, selection and session changes. Each
 * relevant session change, serialized by a semaphore, disposes that session's runtimes and creates
 * new ones from the global and project .mcp.json files. Runtimes live in one dictionary guarded by
 * a lock on itself. Stop disposes the registrations first, then the runtimes, then the resource
 * service.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Mcp.Contracts;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The plugin entry: runs the MCP servers of ~/.mcp.json and of each session's repository .mcp.json for that
/// session, each offering its tools as a tool source of its own, and offers mcp_resources over all of them.
/// Repository servers start only once the user has approved them.
/// </summary>
public sealed class McpPlugin : AgentPlugin
{
    /// <summary>
    /// Everything OnLoad registers; Stop disposes them in the order they were added.
    /// </summary>
    private readonly List<IPluginRegistration> registrations = [];
    /// <summary>
    /// Keyed by the definition key (control key, "/", session id), so each server has at most one
    /// runtime per session; lock this dictionary before touching it, since other callbacks read it
    /// through Runtimes.
    /// </summary>
    private readonly Dictionary<string, McpServerRuntime> runtimes = new(StringComparer.Ordinal);
    /// <summary>
    /// OnSessionAsync returns early whenever this reports no change for a session event.
    /// </summary>
    private readonly McpOwnerInputs inputs = new();
    /// <summary>
    /// Lets only one session change at a time dispose and recreate runtimes, so two events never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// These fields stay null until OnLoad sets them; the null-forgiving uses below rely on OnLoad
    /// running first.
    /// </summary>
    private IPluginToolSourceRegistration? source;
    private McpResourceService? resources;
    private McpCatalogCache? cache;
    private McpOAuthCoordinator? oauth;
    private McpConsent? consent;
    private McpManagement? management;

    /// <summary>
    /// The schema requires action and forbids unknown properties; ReadOnly effect plus
    /// ReadOnlyCompatible keeps the tool available in read-only use.
    /// </summary>
    internal static AgentToolDefinition ResourcesDefinition { get; } = new(
        McpResourceService.ToolId,
        "Lists, reads and subscribes to the resources of this conversation's MCP servers. action: list, templates, read, subscribe or unsubscribe; server is the id the list action reports; uri names a resource, or uriTemplate with arguments fills one of the server's templates.",
        JsonDocument.Parse("""
            {"type":"object","properties":{
              "action":{"type":"string","enum":["list","templates","read","subscribe","unsubscribe"]},
              "server":{"type":"string"},"origin":{"type":"string"},"name":{"type":"string"},"uri":{"type":"string"},"uriTemplate":{"type":"string"},
              "arguments":{"type":"object","additionalProperties":{"type":"string"}}},
             "required":["action"],"additionalProperties":false}
            """).RootElement,
        null,
        ToolEffect.ReadOnly,
        false)
    { ReadOnlyCompatible = true };

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        oauth = new McpOAuthCoordinator(Context.SecureStore);
        consent = new McpConsent(Context.Prompts, Context.Files, Context.Sessions);
        resources = new McpResourceService(Context.Bus, Runtimes, Context.Lifetime);
        // The cache opens servers itself, using the definition's identity and account as the
        // credential scope, default client capabilities when the definition sets none, and a
        // handler that does nothing.
        cache = new McpCatalogCache(Context.DataStore, (definition, diagnostics, token) => McpServerRuntime.OpenAsync(
            Context, oauth, definition, new McpCredentialScope(definition.Identity, definition.AccountId), diagnostics,
            new McpClientRequests(definition.Client ?? McpClientCapabilities.Default), _ => Task.CompletedTask, token), Context.Lifetime);
        source = await Context.Tools.RegisterSourceAsync("mcp", cancellationToken).ConfigureAwait(false);
        // Added before PublishAsync, so Stop still disposes the source if publishing throws.
        registrations.Add(source);
        await source.PublishAsync(
            new("resources", new(ToolSourceScopeKind.Host), ToolSourceState.Available, [new(ResourcesDefinition, resources.Tool)])
            {
                DisplayName = "MCP resources",
                ControlKey = Context.Plugin.Id
            },
            cancellationToken).ConfigureAwait(false);
        registrations.Add(await Context.AgentContext.RegisterAsync(McpResourceService.HandlerId, resources, cancellationToken).ConfigureAwait(false));
        // The delegate takes a fresh snapshot on every call, so management always sees the current
        // runtimes.
        management = new McpManagement(Context, () => Runtimes().Cast<McpServerRuntime>());
        McpServersBinding.Add(Context, new McpServersBinding(management));
        Context.Services.Export<IMcpServersAdministration>("mcp.servers", new McpServersAdministration(management, Context.Lifetime));
        registrations.Add(await Context.Ui.RegisterAsync<McpServersSurface>("servers", cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Settings.SubscribeAsync((change, _) =>
        {
            management.OnSettingChanged(change);
            return ValueTask.CompletedTask;
        }, cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Sessions.SubscribeSelectionAsync((selection, _) =>
        {
            management.OnSelection(selection);
            return ValueTask.CompletedTask;
        }, cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Sessions.SubscribeSessionsAsync(OnSessionAsync, cancellationToken).ConfigureAwait(false));
    }

    private IEnumerable<IMcpResourceRuntime> Runtimes()
    {
        // Copies the values under the lock so callers can enumerate or dispose them without
        // holding it.
        lock (runtimes) return [.. runtimes.Values];
    }

    /// <summary>A session's servers start again whenever what they depend on changes, and stop with the session.</summary>
    private async ValueTask OnSessionAsync(SessionChanged change, CancellationToken cancellationToken)
    {
        if (!inputs.Changed(change)) return;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SessionSnapshot session = change.Session;
            McpServerRuntime[] stale;
            lock (runtimes)
            {
                // Every runtime owned by this session is removed, whatever changed; the loop below
                // recreates the ones that still apply.
                stale = [.. runtimes.Values.Where(runtime => runtime.Definition.Owner.Id == session.Id)];
                foreach (McpServerRuntime runtime in stale) runtimes.Remove(runtime.Definition.Key);
            }
            // Disposal happens outside the lock because it awaits.
            foreach (McpServerRuntime runtime in stale)
            {
                // Retiring before disposal takes the server off the resource service before its
                // runtime shuts down.
                resources!.Retire(runtime.Definition);
                await runtime.DisposeAsync().ConfigureAwait(false);
            }
            if (stale.Length != 0) management?.NotifyChanged();
            // Removed, deleted or archived sessions, and those without a working folder, keep no
            // servers.
            if (change.Kind is RosterChangeKind.Removed or RosterChangeKind.Deleted || session.Archived
                || session.WorkingDirectory.Length == 0)
            {
                return;
            }
            foreach (McpConfiguredServer server in McpEffectiveSet.For(Configured(session), session.ProjectId).Winners)
            {
                // Servers whose configuration failed to parse, and those disabled for this
                // project, are skipped without error.
                if (server.Config.Error is not null || management!.Disabled(server.ControlKey, session.ProjectId)) continue;
                // For control key "k" and a session id, the key is "k/" followed by the id as 32
                // hex digits without dashes.
                McpRuntimeDefinition definition = new(
                    server.ControlKey + "/" + session.Id.ToString("N"),
                    server.ControlKey,
                    McpCatalogCache.Fingerprint(server.Config),
                    server.Origin,
                    session.ProjectId,
                    new ConversationOwner(session.Id),
                    session.Kind,
                    session.WorkingDirectory,
                    server.Config);
                // Only repository-file servers receive the consent gate; global servers start
                // without asking.
                McpServerRuntime runtime = new(Context, oauth!, source!, resources!, cache!, definition,
                    management.FilterFor(server.ControlKey, session.ProjectId), management.NotifyChanged,
                    consent: server.Store == McpStore.RepositoryFile ? consent : null, log: management.Log);
                // Assignment replaces any entry with the same key.
                lock (runtimes) runtimes[definition.Key] = runtime;
            }
        }
        finally
        {
            // Released in finally, so an exception from reading the configuration files still
            // frees the gate.
            gate.Release();
        }
    }

    /// <summary>The servers of ~/.mcp.json and of the repository's .mcp.json, each under its "mcpServers" object.</summary>
    private static IEnumerable<McpConfiguredServer> Configured(SessionSnapshot session) =>
        Configured(session.WorkingDirectory, session.ProjectId, null);

    /// <summary>The configured file of a level: ~/.mcp.json for the global level, the working folder's .mcp.json for a project.</summary>
    internal static string FileOf(string? workingDirectory) =>
        Path.Combine(workingDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mcp.json");

    /// <summary>The global servers, and those of the project's working folder when one is given; a file that cannot be read is a problem.</summary>
    internal static IEnumerable<McpConfiguredServer> Configured(string? workingDirectory, Guid projectId, List<McpOriginProblem>? problems)
    {
        // The global file is always read first; the project file follows only when a folder is
        // given.
        foreach ((string path, McpLevel level) in workingDirectory is null
                     ? new[] { (FileOf(null), McpLevel.Global) }
                     : new[] { (FileOf(null), McpLevel.Global), (FileOf(workingDirectory), McpLevel.Project) })
        {
            if (!File.Exists(path)) continue;
            JsonElement servers;
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                // A file without an object-valued "mcpServers" contributes nothing and is not
                // reported.
                if (!document.RootElement.TryGetProperty("mcpServers", out servers) || servers.ValueKind != JsonValueKind.Object) continue;
                // Cloned because the document is disposed when the using block ends.
                servers = servers.Clone();
            }
            catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
            {
                // With no problem list, as on the session path, the error propagates through the
                // lazy enumeration to the caller.
                if (problems is null) throw;
                problems.Add(new McpOriginProblem(level == McpLevel.Global ? "~/.mcp.json" : ".mcp.json", path, error.Message));
                continue;
            }
            // The origin, project id and entry name together form each server's identity; only
            // project-level servers carry the project id.
            string origin = McpConfiguration.Origin(level);
            foreach (JsonProperty entry in servers.EnumerateObject())
            {
                // ParseOrError keeps a bad entry as a server with an error rather than dropping
                // it, so callers can still show it.
                yield return new McpConfiguredServer(McpConfiguration.Identity(origin, projectId, entry.Name), origin,
                    level == McpLevel.Project ? projectId : null, McpConfiguration.ParseOrError(entry.Name, entry.Value))
                {
                    FilePath = path,
                    Entry = entry.Value.Clone()
                };
            }
        }
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // Disposing the registrations first ends the session subscriptions before the runtimes are
        // torn down.
        foreach (IPluginRegistration registration in registrations)
            await registration.DisposeAsync().ConfigureAwait(false);
        registrations.Clear();
        McpServersBinding.Remove(Context);
        // Runtimes returns a copy, so disposing here does not hold the lock.
        foreach (McpServerRuntime runtime in Runtimes().Cast<McpServerRuntime>())
            await runtime.DisposeAsync().ConfigureAwait(false);
        lock (runtimes) runtimes.Clear();
        // The resource service goes last because each runtime was built with a reference to it.
        if (resources is not null) await resources.DisposeAsync().ConfigureAwait(false);
        resources = null;
    }
}
