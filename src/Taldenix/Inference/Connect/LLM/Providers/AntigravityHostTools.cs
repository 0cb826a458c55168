/*
 * Registers a per-session set of host tools with a shared host-tools service so the Antigravity
 * CLI can call them through its MCP client. OpenAsync builds an McpToolBridge from the tool
 * definitions, makes sure the CLI has the MCP server and its permission configured, then registers
 * the bridge's tool list under a random SessionId; ReopenAsync drops the old registration and
 * registers again. One static client, tied to a data folder, is shared by all instances behind the
 * Connecting semaphore, and ReleaseAsync stops that service. BeginTurn must precede calls:
 * CallAsync uses the current turn to build call ids and stores each outcome by step index, which
 * Completed hands back once.
 */
using Taldenix.Inference.Connect.HostTools;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Common.Resources;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Connects the Antigravity CLI to the owning host's ordinary tools through its MCP client.
/// The backend-neutral service owns the one IPC connection; this class owns the registration.
/// </summary>
internal sealed class AntigravityHostTools : IAsyncDisposable
{
    /// <summary>
    /// This is the name of the CLI's generic MCP call tool; IsHostCall also requires its ServerName
    /// to be "taldenix-host-tools" before treating a step as a host tool call.
    /// </summary>
    internal const string CallMcpTool = "call_mcp_tool";

    /// <summary>
    /// Snapshot of the running turn, replaced as a whole by BeginTurn so CallAsync reads thread,
    /// turn and generation consistently through one volatile read.
    /// </summary>
    private sealed record Turn(string ThreadId, string TurnId, int Generation);

    /// <summary>
    /// Guards s_client in both ClientAsync and ReleaseAsync, so connecting, reusing and stopping
    /// the shared client do not interleave.
    /// </summary>
    private static readonly SemaphoreSlim Connecting = new(1, 1);
    /// <summary>
    /// Process-wide client paired with the data folder it was connected for; null until the first
    /// ClientAsync and again after ReleaseAsync.
    /// </summary>
    private static (string DataFolder, HostToolsClient Client)? s_client;
    /// <summary>
    /// Service package folder beside the HostToolsRuntime assembly; type initialisation throws if
    /// no directory can be derived from that assembly's location.
    /// </summary>
    private static readonly string ServicePackage = Path.Combine(Path.GetDirectoryName(typeof(HostToolsRuntime).Assembly.Location) ?? throw new InvalidDataException("The host-tools client has no physical location."), "hosttools/service");

    private readonly McpToolBridge _bridge;
    /// <summary>
    /// Set only after a registration succeeds and reset by DisposeRegistrationAsync; Closed treats
    /// null as closed.
    /// </summary>
    private HostToolsClient _client;
    private IAsyncDisposable? _registration;

    private Turn? _turn;
    /// <summary>
    /// Outcomes of host calls in the current turn keyed by step index, written by CallAsync,
    /// removed by Completed and cleared at each BeginTurn.
    /// </summary>
    private readonly ConcurrentDictionary<int, LlmAgentToolEvent> _completed = new();

    /// <summary>
    /// Random 32-hex-digit id naming this instance's registration with the shared service.
    /// </summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    private AntigravityHostTools(McpToolBridge bridge)
    {
        _bridge = bridge;
    }

    public static async Task<AntigravityHostTools?> OpenAsync(
        LlmConnection connection, string modelId,
        IReadOnlyList<LlmAgentClientToolDefinition> tools, LlmAgentToolHandler handler,
        IInferenceResourceAccess? resources, IAntigravityCliRunner runner, string executable, string workingDirectory, string dataFolder,
        CancellationToken cancellationToken)
    {
        // With no tools nothing is registered and the caller gets null instead of an instance.
        if (tools.Count == 0) return null;
        // Duplicate tool names are dropped by ordinal comparison, keeping the first definition.
        var definitions = Internal.ClientTools.Functions(tools).DistinctBy(tool => tool.Name, StringComparer.Ordinal).ToArray();
        InferenceResourceSelectionVersion? baseline = null;
        // When resource access exists, the current workspace, session and revision become the
        // bridge's baseline scope; otherwise baseline stays null and is passed with the
        // null-forgiving operator.
        if (resources is not null)
        {
            var selection = await LlmResourcePreparation.ReadSelectionAsync(resources, () => { }, cancellationToken).ConfigureAwait(false);
            baseline = new(selection.WorkspaceId, selection.SessionId, selection.Revision);
        }

        // Rich routing is decided for the connection alone, while rich content is also decided for
        // the chosen model.
        var bridge = new McpToolBridge(
            "taldenix-host-tools", definitions, Internal.LlmToolNames.Create(definitions.Select(tool => tool.Name), McpToolBridge.IsValidToolName),
            handler: handler, richRoute: AntigravityNativeAgent.Capabilities.RichContentSupported.For(connection, null),
            richContent: AntigravityNativeAgent.Capabilities.RichContentSupported.For(connection, modelId),
            connection: () => connection, resourceAccess: () => resources, resourceScope: baseline!);
        var hostTools = new AntigravityHostTools(bridge);
        // Any failure after the bridge exists disposes the instance, dropping any registration and
        // the bridge, before rethrowing.
        try
        {
            // CLI setup comes before registration; it is skipped once it has succeeded for the
            // same executable.
            await AntigravityHostToolsSetup.EnsureAsync(runner, executable, workingDirectory, cancellationToken).ConfigureAwait(false);
            await hostTools.RegisterAsync(dataFolder, cancellationToken).ConfigureAwait(false);
            return hostTools;
        }
        catch
        {
            await hostTools.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal async Task ReopenAsync(string dataFolder, CancellationToken cancellationToken)
    {
        // The old registration is dropped first, so a failed re-registration leaves the instance
        // unregistered, with Closed reporting true.
        await DisposeRegistrationAsync().ConfigureAwait(false);
        await RegisterAsync(dataFolder, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the one user-level host-tools service at a data-folder teardown.
    /// </summary>
    internal static async Task ReleaseAsync(CancellationToken cancellationToken)
    {
        HostToolsClient? client;
        // Takes the same lock as ClientAsync so stopping cannot race a connect; with no client it
        // returns without stopping anything.
        await Connecting.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connected = s_client;
            if (!connected.HasValue) return;
            client = connected.Value.Client;
            await HostToolsRuntime.StopServiceAsync(ServicePackage, connected.Value.DataFolder, cancellationToken).ConfigureAwait(false);
            await client.DisposeAsync().ConfigureAwait(false);
            s_client = null;
        }
        finally
        {
            Connecting.Release();
        }
    }

    /// <summary>
    /// True when no registration is held or the client's Closed task has completed.
    /// </summary>
    internal bool Closed => _client?.Closed.IsCompleted is not false;

    public void BeginTurn(string threadId, string turnId, int generation)
    {
        // Outcomes the previous turn left uncollected are discarded before the new turn is
        // published.
        _completed.Clear();
        // Pairs with the Volatile.Read in CallAsync, which runs on the service's callback path.
        Volatile.Write(ref _turn, new(threadId, turnId, generation));
    }

    /// <summary>
    /// Example: a call_mcp_tool step whose Parameters are an object with ServerName
    /// "taldenix-host-tools" matches; the same tool aimed at another server, or with non-object
    /// parameters, does not.
    /// </summary>
    public static bool IsHostCall(AntigravityToolStep tool)
        => string.Equals(tool.Name, CallMcpTool, StringComparison.Ordinal) &&
           tool.Parameters.ValueKind == JsonValueKind.Object &&
           tool.Parameters.TryGetProperty("ServerName", out var server) &&
           server.ValueKind == JsonValueKind.String &&
           string.Equals(server.GetString(), "taldenix-host-tools", StringComparison.Ordinal);

    public LlmAgentToolEvent Started(string threadId, string turnId, string itemId, AntigravityToolStep tool)
    {
        // A missing or non-string ToolName becomes an empty name; a physical name is mapped back
        // to its logical name when the bridge knows it, and is kept as is otherwise.
        var name = tool.Parameters.TryGetProperty("ToolName", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;
        // Cloning lets the event outlive the step's JSON document; absent arguments become an
        // empty object.
        var arguments = tool.Parameters.TryGetProperty("Arguments", out var input) ? input.Clone() : JsonElement.Parse("{}");
        return new(threadId, turnId, itemId, "taldenix-host-tools", _bridge.Names.Logical(name) ?? name, arguments, null, "inProgress", null);
    }

    /// <summary>
    /// Each step index yields its outcome at most once because it is removed on read; null when no
    /// call with that index has finished.
    /// </summary>
    public LlmAgentToolEvent? Completed(int stepIndex)
        => _completed.TryRemove(stepIndex, out var outcome) ? outcome : null;

    public async ValueTask DisposeAsync()
    {
        // The bridge is disposed even if dropping the registration throws.
        try { await DisposeRegistrationAsync().ConfigureAwait(false); }
        finally { _bridge.Dispose(); }
    }

    private async Task RegisterAsync(string dataFolder, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(dataFolder, cancellationToken).ConfigureAwait(false);
        // CallAsync becomes the handler for this session's calls; the fields change only after
        // connecting and registering both succeed.
        var registration = await client.RegisterAsync(SessionId, JsonSerializer.SerializeToElement(_bridge.ListResult()), CallAsync, cancellationToken).ConfigureAwait(false);
        _registration = registration;
        _client = client;
    }

    private async Task DisposeRegistrationAsync()
    {
        var registration = _registration;
        _registration = null;
        // Clearing _client first makes Closed report true from here on; an IOException while
        // disposing the registration is swallowed.
        _client = null!;
        try { if (registration is not null) await registration.DisposeAsync().ConfigureAwait(false); }
        catch (IOException) { }
    }

    private async Task<JsonElement> CallAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        var turn = Volatile.Read(ref _turn);
        // Calls arriving before any BeginTurn get an error result instead of running.
        if (turn is null) return JsonSerializer.SerializeToElement(McpToolBridge.TextResult("No turn is running for this host tool call.", true));
        var step = StepIndex(parameters);
        // Example: generation 3 and step 7 give the call id "3:7"; without a step index a random
        // id is used and the outcome is not kept for Completed.
        var callId = step is { } value ? $"{turn.Generation}:{value}" : Guid.NewGuid().ToString("N");
        var request = _bridge.Prepare(parameters, turn.ThreadId, turn.TurnId, (_, _) => callId);
        if (request.InvalidParameters is { } invalid) return JsonSerializer.SerializeToElement(McpToolBridge.TextResult(invalid, true));
        McpToolOutcome outcome;
        // A rejected request returns its prepared outcome without running; cancellation of this
        // call becomes an error result, while other exceptions propagate.
        try { outcome = request.Rejected ?? await _bridge.RunAsync(request.Call, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return JsonSerializer.SerializeToElement(McpToolBridge.TextResult("The tool call was cancelled.", true)); }
        // A later outcome for the same index overwrites an earlier one.
        if (step is { } index) _completed[index] = outcome.Event;
        return JsonSerializer.SerializeToElement(outcome.Result);
    }

    /// <summary>
    /// Reads the digits after the last colon of _meta.progressToken. Example: "abc:12" yields 12,
    /// while "abc:", "abc:-1" or a token with no colon yield null, because NumberStyles.None
    /// accepts digits only.
    /// </summary>
    private static int? StepIndex(JsonElement parameters)
    {
        if (parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("_meta", out var meta) && meta.ValueKind == JsonValueKind.Object &&
            meta.TryGetProperty("progressToken", out var token) && token.ValueKind == JsonValueKind.String &&
            token.GetString() is { } text && text.LastIndexOf(':') is var index and >= 0 &&
            int.TryParse(text.AsSpan(index + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            return value;
        return null;
    }

    private static async Task<HostToolsClient> ClientAsync(string dataFolder, CancellationToken cancellationToken)
    {
        await Connecting.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The shared client is reused only if it was opened for the same data folder (ordinal
            // match) and is still open; otherwise any previous client is disposed and a new
            // connection replaces it.
            if (s_client is var current && current is { } usable && string.Equals(usable.DataFolder, dataFolder, StringComparison.Ordinal) && usable.Client.Closed.IsCompleted is false)
                return usable.Client;
            if (s_client is { } stale) await stale.Client.DisposeAsync().ConfigureAwait(false);
            var client = await HostToolsRuntime.ConnectAsync(ServicePackage, new(dataFolder), cancellationToken).ConfigureAwait(false);
            // Recorded only after connecting succeeds, so a failed connect leaves s_client cleared
            // if a stale client was disposed.
            s_client = (dataFolder, client);
            return client;
        }
        finally
        {
            Connecting.Release();
        }
    }
}
