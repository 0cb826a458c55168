/*
 * Routes remote messages to the parent-plugin handlers that own them, keyed by plugin id. A static
 * table maps each message type to exactly one parent, except file.text and file.pdf, whose parent
 * is chosen from the body's version string. LoadAsync creates handlers only for the parents listed
 * among the context's dependencies, and With can add or replace one afterwards. Absent and
 * HandleAsync both route a message first, so a message for an unloaded parent gets a refusal
 * phrase or is dropped. DisposeAsync stops every handler and then empties the table.
 */
using System.Linq;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>The plugins that handle remote messages of their own, routed by message type — file viewer, git, terminal, build tool, MCP client and memory.</summary>
internal sealed class RemoteIntegrations : IAsyncDisposable
{
    /// <summary>
    /// Keyed by parent plugin id with ordinal comparison; both None and LoadAsync build it that
    /// way, so ids must match exactly.
    /// </summary>
    private readonly Dictionary<string, IRemoteParentHandler> handlers;
    private readonly ILogger logger;

    private RemoteIntegrations(Dictionary<string, IRemoteParentHandler> handlers, ILogger logger)
    {
        this.handlers = handlers;
        this.logger = logger;
    }

    internal static RemoteIntegrations None(ILogger logger) => new(new Dictionary<string, IRemoteParentHandler>(StringComparer.Ordinal), logger);

    private sealed record Parent(string PluginId, string Name, string DisplayName, IReadOnlyList<string> Types);

    private static readonly Parent FileViewer = new("taldenix.fileviewer", "FileViewer", "File Viewer", ["files.list", "file.linked.text"]);
    private static readonly Parent Git = new("taldenix.git", "Git", "Git", ["file.compare"]);
    private static readonly Parent Terminal = new("taldenix.terminal", "Terminal", "Terminal", ["terminals.list", "terminal.open", "terminal.attach", "terminal.detach", "terminal.close", "terminal.input", "terminal.resize", "terminal.ack"]);
    private static readonly Parent BuildTool = new("taldenix.build-tool", "BuildTool", "Build Tool", ["builds.actions", "builds.list", "builds.watch", "builds.unwatch", "build.start", "build.read", "build.cancel"]);
    private static readonly Parent Mcp = new("taldenix.mcp", "Mcp", "MCP Client", ["mcp.watch", "mcp.unwatch", "mcp.read", "mcp.server", "mcp.log", "mcp.act"]);
    private static readonly Parent Memory = new("taldenix.memory", "Memory", "Memory", ["memory.list", "memory.watch", "memory.unwatch", "memory.draft", "memory.save", "memory.remove", "memory.processing", "memory.languages", "memory.languages.save", "memory.engine"]);
    private static readonly Parent[] Parents = [FileViewer, Git, Terminal, BuildTool, Mcp, Memory];
    /// <summary>
    /// ToDictionary throws on a duplicate key, so listing one message type under two parents makes
    /// this type's static initialization fail.
    /// </summary>
    private static readonly Dictionary<string, Parent> ByType = Parents.SelectMany(parent => parent.Types.Select(type => (type, parent))).ToDictionary(pair => pair.type, pair => pair.parent, StringComparer.Ordinal);

    /// <summary>Whether a message type belongs to a remote integration.</summary>
    public static bool Handles(string type) => ByType.ContainsKey(type) || type is "file.text" or "file.pdf";

    /// <summary>Loads the integration of each parent plugin this plugin is bound to, handing the shared transport and the linked-file and sign-in directories to every handler.</summary>
    public static async Task<RemoteIntegrations> LoadAsync(PluginContext context, RemoteLink link, IRemoteLinkedFiles linkedFiles, IRemoteSignIns signIns, IRemoteTransfers transfers, ILogger logger, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only parents whose plugin id appears among these binding ids get loaded; the others stay
        // absent and their messages are answered by Absent.
        HashSet<string> bound = [.. context.Assemblies.Dependencies.Select(binding => binding.Id)];
        Dictionary<string, IRemoteParentHandler> created = new(StringComparer.Ordinal);
        foreach (Parent parent in Parents.Where(parent => bound.Contains(parent.PluginId)))
        {
            string name = "Taldenix.Agent.Plugins.Remote." + parent.Name;
            // For Git this loads "Taldenix.Agent.Plugins.Remote.Git.dll" and looks up
            // "Taldenix.Agent.Plugins.Remote.Git.Integration"; with throwOnError a missing type
            // throws instead of yielding null.
            Type type = (await context.Assemblies.LoadAsync(name + ".dll", cancellationToken).ConfigureAwait(false)).GetType(name + ".Integration", throwOnError: true)!;
            // Needs a public parameterless constructor, and the cast throws if the type does not
            // implement IRemoteIntegration.
            IRemoteIntegration integration = (IRemoteIntegration)Activator.CreateInstance(type)!;
            created[parent.PluginId] = integration.Create(context, link, linkedFiles, signIns, transfers, logger);
        }

        return new RemoteIntegrations(created, logger);
    }

    /// <summary>Adds or replaces one parent handler.</summary>
    internal RemoteIntegrations With(string pluginId, IRemoteParentHandler handler)
    {
        // An existing handler under the same id is overwritten without being disposed here.
        handlers[pluginId] = handler;
        return this;
    }

    /// <summary>The phrase that fails a message whose parent plugin is not loaded; null when something will answer.</summary>
    public string? Absent(RemoteMessage message)
    {
        string parent = Route(message).PluginId;
        // For example, terminal.open with no Terminal handler yields "This Harness has no
        // Terminal.".
        return handlers.ContainsKey(parent) ? null : "This Harness has no " + Route(message).DisplayName + ".";
    }

    /// <summary>Hands a message that belongs to an integration to its handler; messages whose handler is not loaded are ignored.</summary>
    public Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
        => handlers.TryGetValue(Route(message).PluginId, out IRemoteParentHandler? handler) ? handler.HandleAsync(from, message, cancellationToken) : Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        foreach (IRemoteParentHandler handler in handlers.Values)
        {
            try
            {
                await handler.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // The failure is logged and the loop goes on, so one failing handler does not keep
                // the rest from being disposed.
                RemoteLog.Warning(logger, "A Remote integration did not stop", error);
            }
        }

        // Emptied afterwards, so a later HandleAsync finds no handler and completes without doing
        // anything.
        handlers.Clear();
    }

    /// <summary>
    /// For file.text or file.pdf, an object body whose version is the string "worktree" goes to the
    /// file viewer and any other string goes to git; a missing or non-string version goes to the
    /// file viewer. Any other type must be in the table (see Handles), or the lookup throws.
    /// </summary>
    private static Parent Route(RemoteMessage message)
        => message.Type is "file.text" or "file.pdf"
            ? message.Body.ValueKind == System.Text.Json.JsonValueKind.Object && message.Body.TryGetProperty("version", out System.Text.Json.JsonElement version) && version.ValueKind == System.Text.Json.JsonValueKind.String ? version.GetString() switch { "worktree" => FileViewer, _ => Git } : FileViewer
            : ByType[message.Type!];
}
