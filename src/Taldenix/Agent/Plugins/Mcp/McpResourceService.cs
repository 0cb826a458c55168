/*
 * Serves MCP resource requests for conversations, arriving either as the mcp_resources agent tool
 * or as plugin commands, which both pass through ExecuteAsync. ExecuteAsync selects a runtime
 * owned by the conversation, then lists, reads, expands templates, or changes subscriptions.
 * Subscriptions are kept per runtime key under one lock, and RestoreAsync replays them onto a
 * given connection. Server update callbacks queue per-owner change notes that ApplyAsync drains
 * into a prompt suffix on that owner's next turn. Change and progress notices pass through a
 * bounded drop-oldest channel to a single background pump that publishes them on the message bus.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Exposes MCP resources as product capabilities.</summary>
internal sealed class McpResourceService : IAgentTurnContextHandler, IAsyncDisposable
{
    internal const string ToolId = "mcp_resources";
    internal const string HandlerId = "resources";
    /// <summary>
    /// Bus topics that Notify enqueues and PumpAsync publishes.
    /// </summary>
    internal const string ResourcesChangedTopic = "resources/changed/v1";
    internal const string CatalogChangedTopic = "catalog/changed/v1";
    internal const string ProgressChangedTopic = "progress/changed/v1";
    /// <summary>
    /// Cap on distinct entries held per owner between turns; updates beyond it are only counted in
    /// Dropped.
    /// </summary>
    internal const int MaxPendingUpdates = 32;
    /// <summary>
    /// Channel capacity; when full, DropOldest discards the oldest queued notice rather than
    /// refusing the write.
    /// </summary>
    internal const int MaxQueuedNotices = 1024;
    /// <summary>
    /// CommandHandler strips the "mcp.resources." prefix from the invoked id, so these map to the
    /// five actions ExecuteAsync accepts.
    /// </summary>
    internal static IReadOnlyList<string> CommandIds { get; } = ["mcp.resources.list", "mcp.resources.templates", "mcp.resources.read", "mcp.resources.subscribe", "mcp.resources.unsubscribe"];

    /// <summary>
    /// Limit on URI length in the prompt suffix; a 600-character URI shows its first 512 characters
    /// followed by "...".
    /// </summary>
    private const int MaxSuffixUriLength = 512;
    private readonly IMessageBus bus;
    private readonly Func<IEnumerable<IMcpResourceRuntime>> runtimes;
    private readonly CancellationTokenSource lifetime;
    private readonly Task pump;
    /// <summary>
    /// Guards desired, updateRevisions and pending, which tool calls and server callbacks can touch
    /// concurrently.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Runtime key to subscribed URIs, compared ordinally and kept free of duplicates by
    /// SubscribeAsync.
    /// </summary>
    private readonly Dictionary<string, List<string>> desired = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-runtime counter bumped on each accepted update, so the first update reports revision 1
    /// and the next reports 2.
    /// </summary>
    private readonly Dictionary<string, long> updateRevisions = new(StringComparer.Ordinal);
    private readonly Dictionary<ConversationOwner, PendingUpdates> pending = [];
    private readonly Channel<(string Topic, JsonElement Payload)> notices = Channel.CreateBounded<(string, JsonElement)>(new BoundedChannelOptions(MaxQueuedNotices) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    internal McpResourceService(IMessageBus bus, Func<IEnumerable<IMcpResourceRuntime>> runtimes, CancellationToken lifetime)
    {
        this.bus = bus;
        this.runtimes = runtimes;
        // Linked so that either the outer token or DisposeAsync stops the pump.
        this.lifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        pump = Task.Run(PumpAsync, CancellationToken.None);
        Tool = new ToolHandler(this);
        Command = new CommandHandler(this);
    }

    internal IAgentToolHandler Tool { get; }
    internal IPluginCommandHandler Command { get; }
    /// <summary>
    /// Returns a copy, so RestoreAsync can iterate while Forget removes entries from the live list.
    /// </summary>
    internal IReadOnlyList<string> Subscriptions(string runtimeKey) { lock (gate) { return desired.TryGetValue(runtimeKey, out var uris) ? [.. uris] : []; } }

    /// <summary>
    /// Returns the JSON payload and, only for read, the raw server result. Bad input raises
    /// AgentToolExecutionException with the Rejected disposition.
    /// </summary>
    internal async Task<(JsonElement Payload, JsonElement? Read)> ExecuteAsync(JsonElement input, ConversationOwner owner, CancellationToken cancellationToken)
    {
        if (input.ValueKind != JsonValueKind.Object) throw Refuse("The mcp_resources input must be an object.");
        var action = Text(input, "action") ?? throw Refuse("The mcp_resources input needs an action.");
        switch (action)
        {
            case "list":
                // Without a server id, every runtime owned by the conversation is listed; with
                // one, Select validates it first.
                return (List(owner, Text(input, "server") is null ? null : Select(owner, input)), null);
            case "templates":
                var templatesSource = Select(owner, input);
                // Templates connects the server if needed, whereas list only reports cached
                // catalogs.
                return (Templates(templatesSource, await ReadyAsync(templatesSource, cancellationToken).ConfigureAwait(false)), null);
            case "read":
                var source = Select(owner, input);
                var catalogs = await ReadyAsync(source, cancellationToken).ConfigureAwait(false);
                var uri = ResolveUri(source, catalogs, input);
                var read = await catalogs.Connection.ReadResourceAsync(uri, cancellationToken).ConfigureAwait(false);
                return (Serialize(new { Configuration = Describe(source), Uri = uri }), read);
            case "subscribe":
                return (await SubscribeAsync(Select(owner, input), input, cancellationToken).ConfigureAwait(false), null);
            case "unsubscribe":
                return (await UnsubscribeAsync(Select(owner, input), input, cancellationToken).ConfigureAwait(false), null);
            default:
                throw Refuse($"The mcp_resources action '{action}' is not one of list, templates, read, subscribe or unsubscribe.");
        }
    }

    /// <summary>
    /// Reads runtime.Catalogs as it stands without connecting, so unconnected servers show their
    /// current revision and failure.
    /// </summary>
    private JsonElement List(ConversationOwner owner, IMcpResourceRuntime? selected)
    {
        var selectedRuntimes = selected is null ? Owned(owner) : [selected];
        return Serialize(new
        {
            Servers = selectedRuntimes.Select(runtime =>
            {
                var catalogs = runtime.Catalogs;
                return new { Configuration = Describe(runtime), Revision = catalogs.Resources.Revision, Failure = catalogs.Resources.Failure, Subscriptions = Subscriptions(runtime.Definition.Key), Resources = catalogs.Resources.Items.Select(resource => resource.Definition).ToArray() };
            }).ToArray()
        });
    }

    private static JsonElement Templates(IMcpResourceRuntime runtime, McpRuntimeCatalogs catalogs)
    {
        return Serialize(new { Configuration = Describe(runtime), Revision = catalogs.Templates.Revision, Failure = catalogs.Templates.Failure, Templates = catalogs.Templates.Items.Select(template => template.Definition).ToArray() });
    }

    /// <summary>
    /// The URI is recorded before the server call, so OnResourceUpdated accepts an update that
    /// arrives while the call is still in flight.
    /// </summary>
    private async Task<JsonElement> SubscribeAsync(IMcpResourceRuntime runtime, JsonElement input, CancellationToken cancellationToken)
    {
        var uri = Text(input, "uri") ?? throw Refuse("subscribe needs the resource uri.");
        var catalogs = await ReadyAsync(runtime, cancellationToken).ConfigureAwait(false);
        if (!catalogs.Capabilities.ResourcesSubscribe) throw Refuse($"The MCP server {Label(runtime)} does not support resource subscriptions.");
        var adding = false;
        lock (gate)
        {
            if (!desired.TryGetValue(runtime.Definition.Key, out var uris)) desired[runtime.Definition.Key] = uris = [];
            if (!uris.Contains(uri, StringComparer.Ordinal)) { uris.Add(uri); adding = true; }
        }
        try { await catalogs.Connection.SubscribeResourceAsync(uri, cancellationToken).ConfigureAwait(false); }
        catch { if (adding) Forget(runtime.Definition.Key, uri); throw; }
        return Serialize(new { Configuration = Describe(runtime), Uri = uri, Subscribed = true });
    }

    /// <summary>
    /// Removes the local entry first; an unknown URI returns without contacting the server.
    /// </summary>
    private async Task<JsonElement> UnsubscribeAsync(IMcpResourceRuntime runtime, JsonElement input, CancellationToken cancellationToken)
    {
        var uri = Text(input, "uri") ?? throw Refuse("unsubscribe needs the subscribed uri.");
        if (!Forget(runtime.Definition.Key, uri)) return Serialize(new { Configuration = Describe(runtime), Uri = uri, Subscribed = false, ServerConfirmed = false });
        var confirmed = false;
        var catalogs = runtime.Catalogs;
        // The server is told only when it is connected and supports subscriptions; otherwise
        // ServerConfirmed stays false.
        if (catalogs is not null && catalogs.IsReady && catalogs.Capabilities is { ResourcesSubscribe: true })
        {
            try { await catalogs.Connection.UnsubscribeResourceAsync(uri, cancellationToken).ConfigureAwait(false); confirmed = true; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or McpAuthenticationRequiredException or AgentToolExecutionException or OperationCanceledException && !cancellationToken.IsCancellationRequested) { }
        }
        return Serialize(new { Configuration = Describe(runtime), Uri = uri, Subscribed = false, Removed = true, ServerConfirmed = confirmed });
    }

    /// <summary>
    /// No-op when the server cannot subscribe.
    /// </summary>
    internal async Task RestoreAsync(McpRuntimeDefinition definition, McpConnection connection, CancellationToken cancellationToken)
    {
        if (!connection.Capabilities.ResourcesSubscribe) return;
        foreach (var uri in Subscriptions(definition.Key))
        {
            try { await connection.SubscribeResourceAsync(uri, cancellationToken).ConfigureAwait(false); }
            catch (McpProtocolException) { Forget(definition.Key, uri); }
        }
    }

    /// <summary>
    /// Ignores URIs not in desired, then bumps the revision and records a pending entry for the
    /// runtime's owner.
    /// </summary>
    internal void OnResourceUpdated(McpRuntimeDefinition definition, string uri)
    {
        long revision;
        lock (gate)
        {
            if (!desired.TryGetValue(definition.Key, out var uris) || !uris.Contains(uri, StringComparer.Ordinal)) return;
            revision = updateRevisions[definition.Key] = updateRevisions.GetValueOrDefault(definition.Key) + 1;
            if (!pending.TryGetValue(definition.Owner, out var updates)) updates = pending[definition.Owner] = new();
            updates.Add(definition, uri);
        }
        // Notify runs outside the lock, since it only enqueues.
        Notify(ResourcesChangedTopic, Serialize(new { Configuration = definition.Identity, Runtime = definition.Key, Owner = Owner(definition), Revision = revision, Uri = uri }));
    }

    /// <summary>
    /// The revision comes from the caller rather than from updateRevisions.
    /// </summary>
    internal void OnCatalogChanged(McpRuntimeDefinition definition, string category, long revision) => Notify(CatalogChangedTopic, Serialize(new { Configuration = definition.Identity, Runtime = definition.Key, Owner = Owner(definition), Revision = revision, Method = category }));

    internal void OnProgress(McpRuntimeDefinition definition, McpOperation operation, ToolProgress progress)
    {
        // Built as a JsonObject so that run, invocation and total can be added only when they are
        // present.
        var payload = new JsonObject
        {
            ["configuration"] = definition.Identity,
            ["runtime"] = definition.Key,
            ["owner"] = JsonSerializer.SerializeToNode(Owner(definition), (JsonSerializerOptions?)null),
            ["method"] = operation.Method,
            ["progress"] = progress.Value
        };
        if (operation.Context is { } context) { payload["run"] = context.RunId.ToString(); payload["invocation"] = context.InvocationId; }
        if (progress.Total is { } total) payload["total"] = total;
        Notify(ProgressChangedTopic, Serialize(payload));
    }

    /// <summary>
    /// Clears the runtime's subscriptions and counter and drops its pending entries. The owner's
    /// bucket is removed only when it ends empty with no dropped count.
    /// </summary>
    internal void Retire(McpRuntimeDefinition definition)
    {
        lock (gate) { desired.Remove(definition.Key); updateRevisions.Remove(definition.Key); if (pending.TryGetValue(definition.Owner, out var updates) && updates.Remove(definition.Key)) pending.Remove(definition.Owner); }
    }

    public async ValueTask<AgentTurnContextResult?> ApplyAsync(AgentTurnContext turn, CancellationToken cancellationToken)
    {
        PendingUpdates updates;
        // Taking the bucket out under the lock means updates arriving later start a fresh bucket
        // for the following turn.
        lock (gate) { if (!pending.Remove(turn.Owner, out updates!)) return null; }
        var text = new StringBuilder("MCP resources you subscribed to changed since your last turn. Read them with the mcp_resources tool if you need the new content.");
        foreach (var entry in updates.Entries)
        {
            var displayedUri = entry.Uri.Length > MaxSuffixUriLength ? entry.Uri[..MaxSuffixUriLength] + "..." : entry.Uri;
            text.Append('\n').Append("- ").Append(entry.Label).Append(" (server ").Append(entry.Identity).Append("): ").Append(displayedUri);
        }
        // For example, 40 distinct updates list 32 lines followed by "8 further changes are not
        // listed."
        if (updates.Dropped > 0) text.Append('\n').Append("- ").Append(updates.Dropped).Append(" further changes are not listed.");
        return new AgentTurnContextResult { PromptSuffix = text.ToString() };
    }

    /// <summary>
    /// Not synchronized itself: Add and Remove run under gate, and ApplyAsync reads Entries only
    /// after unlinking the bucket from pending.
    /// </summary>
    private sealed class PendingUpdates
    {
        internal List<(string Key, string Identity, string Label, string Uri)> Entries { get; } = [];
        internal int Dropped { get; private set; }

        internal void Add(McpRuntimeDefinition definition, string uri)
        {
            // A repeated update for the same runtime and URI is dropped silently and is not
            // counted.
            if (Entries.Any(entry => entry.Key == definition.Key && entry.Uri == uri)) return;
            if (Entries.Count >= MaxPendingUpdates) { Dropped++; return; }
            Entries.Add((definition.Key, definition.Identity, $"{definition.Origin}/{definition.Config.Name}", uri));
        }

        /// <summary>
        /// Returns true when the bucket is now empty; a nonzero Dropped count keeps it alive.
        /// </summary>
        internal bool Remove(string key) { Entries.RemoveAll(entry => entry.Key == key); return Entries.Count is 0 && Dropped is 0; }
    }

    private sealed class ToolHandler(McpResourceService service) : IAgentToolHandler
    {
        public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
        {
            var (payload, read) = await service.ExecuteAsync(input, context.Owner, cancellationToken).ConfigureAwait(false);
            // A read result is mapped through MapRead; every other action returns its JSON as text
            // plus structured content.
            return read is { } value ? MapRead(value) : new(new ToolContent[] { new ToolTextContent(payload.GetRawText()) }, false, payload);
        }
    }

    private sealed class CommandHandler(McpResourceService service) : IPluginCommandHandler
    {
        /// <summary>
        /// Rejections become a failed CommandResult, while other exceptions propagate.
        /// </summary>
        public async ValueTask<CommandResult> ExecuteAsync(CommandInvocation request, CancellationToken cancellationToken)
        {
            try
            {
                // For example, "mcp.resources.read" yields "read".
                var action = request.Target.LocalId["mcp.resources.".Length..];
                var owner = request.SessionId is Guid session ? new ConversationOwner(session) : null;
                var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                if (request.Arguments.ValueKind == JsonValueKind.Object)
                    foreach (var property in request.Arguments.EnumerateObject())
                    {
                        // Every argument other than owner is passed through, and an "action"
                        // argument is later overwritten by the command's own action.
                        if (property.Name != "owner") { values[property.Name] = property.Value; continue; }
                        // An owner argument replaces the session owner; it must be an object whose
                        // id string parses as a GUID.
                        if (property.Value.ValueKind == JsonValueKind.Object && Guid.TryParse(Text(property.Value, "id"), out var id)) owner = new(id);
                        else return new(false, "The owner argument needs an id containing a session GUID.");
                    }
                if (owner is null) return new(false, "The command needs a session or an owner argument.");
                values["action"] = JsonSerializer.SerializeToElement(action);
                var (payload, read) = await service.ExecuteAsync(Serialize(values), owner, cancellationToken).ConfigureAwait(false);
                // The read result is preferred over the payload when present.
                return new(true, null, read ?? payload);
            }
            catch (AgentToolExecutionException ex) { return new(false, ex.Message); }
        }
    }

    /// <summary>
    /// runtimes() is evaluated on each call; ordering by origin and then name keeps list output
    /// stable.
    /// </summary>
    private IEnumerable<IMcpResourceRuntime> Owned(ConversationOwner owner) => runtimes().Where(runtime => runtime.Definition.Owner == owner).OrderBy(runtime => runtime.Definition.Origin, StringComparer.Ordinal).ThenBy(runtime => runtime.Definition.Config.Name, StringComparer.Ordinal);

    /// <summary>
    /// Matches the server by Identity; origin and name, when given, must also agree with that
    /// runtime.
    /// </summary>
    private IMcpResourceRuntime Select(ConversationOwner owner, JsonElement input)
    {
        var server = Text(input, "server") ?? throw Refuse("This action needs the server id that the list action reports.");
        var runtime = Owned(owner).FirstOrDefault(candidate => candidate.Definition.Identity == server) ?? throw Refuse($"No configured MCP server with id {server} is available to this conversation.");
        if (Text(input, "origin") is { } origin && origin != runtime.Definition.Origin || Text(input, "name") is { } name && name != runtime.Definition.Config.Name) throw Refuse($"The origin and name do not match the MCP server with id {server}, which is {Label(runtime)}.");
        return runtime;
    }

    /// <summary>
    /// Connects when not ready, then rejects servers whose capabilities lack resources.
    /// </summary>
    private static async Task<McpRuntimeCatalogs> ReadyAsync(IMcpResourceRuntime runtime, CancellationToken cancellationToken)
    {
        var catalogs = runtime.Catalogs;
        if (!catalogs.IsReady) catalogs = await runtime.ConnectAsync(cancellationToken).ConfigureAwait(false);
        if (!catalogs.Capabilities.Resources) throw Refuse($"The MCP server {Label(runtime)} does not offer resources.");
        return catalogs;
    }

    /// <summary>
    /// The template branch requires the template to be offered verbatim and its expansion to be
    /// absolute. A plain URI must be a listed resource or match some offered template.
    /// </summary>
    private static string ResolveUri(IMcpResourceRuntime runtime, McpRuntimeCatalogs catalogs, JsonElement input)
    {
        var uri = Text(input, "uri");
        var template = Text(input, "uriTemplate");
        // True when both or neither are given.
        if (uri is null == (template is null)) throw Refuse("Give exactly one of uri or uriTemplate.");
        if (template is not null)
        {
            if (!catalogs.Templates.Items.Any(item => item.UriTemplate == template)) throw Refuse($"The resource template {template} is not offered by {Label(runtime)}.");
            var variables = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // Only an object-valued arguments property supplies variables; anything else leaves
            // the set empty.
            if (input.TryGetProperty("arguments", out var arguments) && arguments.ValueKind == JsonValueKind.Object) foreach (var property in arguments.EnumerateObject()) variables[property.Name] = property.Value;
            try { uri = McpUriTemplate.Expand(template, variables); }
            catch (FormatException ex) { throw Refuse(ex.Message); }
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw Refuse($"The template expanded to {uri}, which is not an absolute URI.");
            return uri;
        }
        if (catalogs.Resources.Items.Any(item => item.Uri == uri) || catalogs.Templates.Items.Any(item => McpUriTemplate.Matches(item.UriTemplate, uri))) return uri;
        throw Refuse($"The URI {uri} is not a resource of {Label(runtime)}. List its resources and templates first.");
    }

    /// <summary>
    /// Capabilities are read only when the catalogs are ready, so unready servers report
    /// Subscribable as false.
    /// </summary>
    private static object Describe(IMcpResourceRuntime runtime) { var catalogs = runtime.Catalogs; return new { Server = runtime.Definition.Identity, Origin = runtime.Definition.Origin, Name = runtime.Definition.Config.Name, Ready = catalogs.IsReady, Subscribable = catalogs.IsReady && catalogs.Capabilities.ResourcesSubscribe }; }
    private static string Label(IMcpResourceRuntime runtime) => runtime.Definition.Origin + "/" + runtime.Definition.Config.Name;
    private static object Owner(McpRuntimeDefinition definition) => new { Kind = definition.OwnerKind == ConversationKind.Worker ? "worker" : "session", Id = definition.Owner.Id };
    /// <summary>
    /// Missing properties, non-strings and empty strings all count as absent.
    /// </summary>
    private static string? Text(JsonElement input, string name) => input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : null;
    private static JsonElement Serialize(object value) => JsonSerializer.SerializeToElement(value);
    private static AgentToolExecutionException Refuse(string message) => new(message, ToolExecutionDisposition.Rejected);

    /// <summary>
    /// A malformed item becomes a text notice holding its raw JSON instead of failing the whole
    /// read. Clone lets the result outlive the source document.
    /// </summary>
    internal static AgentToolResult MapRead(JsonElement read)
    {
        var contents = new List<ToolContent>();
        if (read.ValueKind == JsonValueKind.Object && read.TryGetProperty("contents", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
                try { contents.Add(McpToolHandler.Annotate(MapContents(item), item)); }
                catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException or JsonException) { contents.Add(new ToolTextContent("[Invalid MCP resource content; original follows] " + item.GetRawText())); }
        else contents.Add(new ToolTextContent("The MCP server returned no resource contents."));
        return new(contents, false, null, read.Clone());
    }

    /// <summary>
    /// Text wins over blob. A missing blob throws KeyNotFoundException and bad base64 throws
    /// FormatException, both caught in MapRead.
    /// </summary>
    private static ToolContent MapContents(JsonElement item)
    {
        var reference = McpToolHandler.Reference(item);
        if (item.TryGetProperty("text", out var text)) return new ToolResourceContent(reference, new ToolResourceText(text.GetString() ?? string.Empty));
        var data = Convert.FromBase64String(item.GetProperty("blob").GetString() ?? string.Empty);
        var mediaType = reference.MediaType;
        // Media type prefixes are compared case-insensitively, so "IMAGE/png" is treated as an
        // image.
        if (mediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) is true) return new ToolBinaryContent(ToolBinaryKind.Image, mediaType, data);
        if (mediaType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) is true) return new ToolBinaryContent(ToolBinaryKind.Audio, mediaType, data);
        return new ToolResourceContent(reference, new ToolResourceBytes(data));
    }

    /// <summary>
    /// Completes the writer before cancelling and awaits the pump before disposing the token source
    /// it still reads.
    /// </summary>
    public async ValueTask DisposeAsync() { notices.Writer.TryComplete(); await lifetime.CancelAsync().ConfigureAwait(false); await pump.ConfigureAwait(false); lifetime.Dispose(); }
    /// <summary>
    /// True only if the URI was present and removed.
    /// </summary>
    private bool Forget(string key, string uri) { lock (gate) return desired.TryGetValue(key, out var uris) && uris.Remove(uri); }
    /// <summary>
    /// After shutdown starts, notices are dropped instead of queued.
    /// </summary>
    private void Notify(string topic, JsonElement payload) { if (!lifetime.IsCancellationRequested) notices.Writer.TryWrite((topic, payload)); }
    /// <summary>
    /// Single reader of the channel, so notices are published one at a time in queue order.
    /// </summary>
    private async Task PumpAsync()
    {
        var token = lifetime.Token;
        try
        {
            await foreach (var (topic, payload) in notices.Reader.ReadAllAsync(token).ConfigureAwait(false))
                try { await bus.PublishAsync(topic, payload, false, token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested) { }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
