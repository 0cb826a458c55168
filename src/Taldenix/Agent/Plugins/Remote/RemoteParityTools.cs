/*
 * Exposes remote administration operations as agent tools, each handler talking to a chosen
 * destination over one shared RemoteLink. A call enters through RemoteParityTool.ExecuteAsync,
 * which resolves the "destination" argument. It then wraps the destination, the JSON input and the
 * session id in a RemoteCall and hands that to the tool's RunAsync. RunAsync picks a request type
 * from the "action" or "settingsPage" argument, sends it, and checks the answer kind. Data turns
 * the answer into a text line plus serialized JSON, with the same JSON as details. Argument and
 * remote failures of the listed exception kinds come back as error results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// The parity tools, behind one door.
///
/// <para>Every tool is: resolve the destination, ask, return the answer as <c>content</c>
/// and as the same thing again in <c>details</c> for the model to compute with. A tool is
/// this plus its contract — there is nothing else to copy.</para>
/// </summary>
internal static class RemoteParityTools
{
    /// <summary>
    /// These strings are the tool names the model sees, paired with handlers in Create; several
    /// error messages below spell out "remote_settings_page_read" literally, so renaming that
    /// constant leaves those messages stale.
    /// </summary>
    internal const string SettingsPageRead = "remote_settings_page_read";
    internal const string AuthServerAct = "remote_authserver_act";
    internal const string Theme = "remote_theme";
    internal const string Embedding = "remote_embedding";
    internal const string BlockedActions = "remote_blocked_actions";
    internal const string ToolSources = "remote_tool_sources";
    internal const string PluginAccounts = "remote_plugin_accounts";
    internal const string PluginsRead = "remote_plugins_read";
    internal const string PluginsAct = "remote_plugins_act";
    internal const string PluginImport = "remote_plugin_import";
    internal const string Profiles = "remote_profiles";
    internal const string AccountSignOut = "remote_account_signout";
    internal const string HostRestart = "remote_host_restart";
    internal const string SessionAccess = "remote_session_access";
    internal const string SessionWorkspace = "remote_session_workspace";
    internal const string QueueEdit = "remote_queue_edit";
    internal const string FilesList = "remote_files_list";
    internal const string FileRead = "remote_file_read";
    internal const string BuildActions = "remote_build_actions";
    internal const string BuildRuns = "remote_build_runs";
    internal const string BuildStart = "remote_build_start";
    internal const string BuildRead = "remote_build_read";
    internal const string BuildCancel = "remote_build_cancel";
    internal const string Mcp = "remote_mcp";
    internal const string MemorySources = "remote_memory_sources";

    /// <summary>
    /// The collection expression builds new handler instances on each call, all sharing the given
    /// link; only the theme and plugin-import tools get attachments and files, and only the
    /// plugin-accounts and MCP tools get signIns.
    /// </summary>
    internal static IEnumerable<(string Name, IAgentToolHandler Handler)> Create(
        RemoteLink link,
        RemoteSignInClient signIns,
        IAttachments attachments,
        IFileAccess files) =>
    [
        (SettingsPageRead, new RemoteSettingsPageReadTool(link)),
        (AuthServerAct, new RemoteAuthServerActTool(link)),
        (Theme, new RemoteThemeTool(link, attachments, files)),
        (Embedding, new RemoteEmbeddingTool(link)),
        (BlockedActions, new RemoteBlockedActionsTool(link)),
        (ToolSources, new RemoteToolSourcesTool(link)),
        (PluginAccounts, new RemotePluginAccountsTool(link, signIns)),
        (PluginsRead, new RemotePluginsReadTool(link)),
        (PluginsAct, new RemotePluginsActTool(link)),
        (PluginImport, new RemotePluginImportTool(link, attachments, files)),
        (Profiles, new RemoteProfilesTool(link)),
        (AccountSignOut, new RemoteAccountSignOutTool(link)),
        (HostRestart, new RemoteHostRestartTool(link)),
        (SessionAccess, new RemoteSessionAccessTool(link)),
        (SessionWorkspace, new RemoteSessionWorkspaceTool(link)),
        (QueueEdit, new RemoteQueueEditTool(link)),
        (FilesList, new RemoteFilesListTool(link)),
        (FileRead, new RemoteFileReadTool(link)),
        (BuildActions, new RemoteBuildActionsTool(link)),
        (BuildRuns, new RemoteBuildRunsTool(link)),
        (BuildStart, new RemoteBuildStartTool(link)),
        (BuildRead, new RemoteBuildReadTool(link)),
        (BuildCancel, new RemoteBuildCancelTool(link)),
        (Mcp, new RemoteMcpTool(link, signIns)),
        (MemorySources, new RemoteMemorySourcesTool(link)),
    ];
}

/// <summary>What one tool call needs: where, what, and the question behind it.</summary>
internal sealed class RemoteCall
{
    private readonly RemoteLink link;

    public RemoteCall(
        RemoteLink link,
        Taldenix.OAuthBroker.Client.RelayClientInfo destination,
        JsonElement input,
        AgentToolExecutionContext context)
    {
        this.link = link;
        Destination = destination;
        Input = input;
        // Falls back to the owner's id when there is no originating session; this id is the one
        // attachment grants are checked against in UploadAttachedAsync.
        Session = context.OriginatingSessionId ?? context.Owner.Id;
    }

    public Taldenix.OAuthBroker.Client.RelayClientInfo Destination { get; }
    public JsonElement Input { get; }
    public Guid Session { get; }

    /// Asks the destination and checks that the answer is of the expected kind.
    public async Task<RemoteMessage> RequestAsync(string type, object body, string expected,
        CancellationToken cancellationToken)
    {
        // Requests are addressed by Destination.ClientId, and Expect compares the answer against
        // the expected kind before the caller reads its body.
        RemoteMessage message = await link.RequestAsync(Destination.ClientId, type, body, cancellationToken)
            .ConfigureAwait(false);
        return message.Expect(expected);
    }

    /// One request/answer tool whose answer is itself a body.
    public async Task<AgentToolResult> SendAsync(string type, object body, string expected, string line,
        CancellationToken cancellationToken)
    {
        string render = line;
        RemoteMessage answer = await RequestAsync(type, body, expected, cancellationToken)
            .ConfigureAwait(false);
        // The answer's body is passed through untouched, so the model sees exactly what the
        // destination returned, both as text and as details.
        return Data(render, answer.Body);
    }

    /// <summary>
    /// A query brought to this host as a file. Each kind has its own answer type
    /// here, so this reads back the exact type.
    /// </summary>
    public async Task<AgentToolResult> TransferAsync<T>(string type, Func<Guid, object> body,
        string line, CancellationToken cancellationToken)
    {
        // One fresh id is handed both to the body factory and to ReadTransferAsync so the request
        // and the transfer reader refer to the same transfer; the lambda lets the reader issue its
        // own follow-up requests to the same destination.
        var id = Guid.NewGuid();
        T data = await RemoteDownload.ReadTransferAsync<T>(
                (name, sent, token) => link.RequestAsync(Destination.ClientId, name, sent, token),
                type, body(id), id, cancellationToken)
            .ConfigureAwait(false);
        // The typed result is re-serialized with RemoteJson.Options, so details reflect T's shape
        // rather than the raw transfer bytes.
        return Data(line, JsonSerializer.SerializeToElement(data, RemoteJson.Options));
    }

    /// <summary>
    /// The attachment named by <c>path</c>, sent to the destination. Only a file attached
    /// in this conversation may go.
    /// </summary>
    public async Task<Guid> UploadAttachedAsync(IAttachments attachments, IFileAccess files,
        CancellationToken cancellationToken)
    {
        // The grant check runs before any upload, so a path not attached in this session never
        // leaves this host; the ArgumentException is turned into an error result by ExecuteAsync.
        string path = Required("path", "a file attached in this conversation");
        if (!await attachments.HasGrantAsync(Session, path, cancellationToken).ConfigureAwait(false))
        {
            throw new ArgumentException(path + " is not a file attached in this conversation; path takes only those.");
        }

        return await RemoteTools.UploadAttachedAsync(link, files, Destination, Session, path, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Content is the line, a newline, then the JSON text; details get a Clone so they stay valid
    /// after any JsonDocument the element came from is disposed.
    /// </summary>
    public static AgentToolResult Data(string line, JsonElement data) =>
        new AgentToolResult(
            [new ToolTextContent(line + "\n" + JsonSerializer.Serialize(data, RemoteJson.Options))],
            false,
            data.Clone(),
            null);

    /// <summary>
    /// Serializes with the runtime type, so properties of a derived type are kept; data must not be
    /// null because GetType is called on it.
    /// </summary>
    public static AgentToolResult Data(string line, object data) =>
        Data(line, JsonSerializer.SerializeToElement(data, data.GetType(), RemoteJson.Options));

    // ---------------- reading the model's arguments ----------------

    /// <summary>The action word, checked against its own list.</summary>
    public string Action(params string[] allowed)
    {
        // A missing action gives null, which the ordinal Contains does not match, so absence gets
        // the same "must be one of" message; matching is case-sensitive, so "Read" is refused when
        // "read" is allowed.
        string action = Text("action");
        if (!allowed.Contains(action, StringComparer.Ordinal))
        {
            throw new ArgumentException("action must be one of " + string.Join(", ", allowed) + ".");
        }

        return action;
    }

    public string? Text(string name) => RemoteTools.Text(Input, name);
    public string? OptionalText(string name) => RemoteAdmin.OptionalText(Input, name);

    /// <summary>
    /// Null and empty are refused but whitespace passes; for example Required("themeKey", "a theme
    /// key from read") on a missing key throws "themeKey must be a theme key from read."
    /// </summary>
    public string Required(string name, string why)
    {
        string? text = Text(name);
        if (text is null || text.Length == 0)
        {
            throw new ArgumentException(name + " must be " + why + ".");
        }

        return text;
    }

    public Guid? Id(string name) => RemoteTools.Id(Input, name);

    public Guid RequiredId(string name, string why) =>
        Id(name) ?? throw new ArgumentException(name + " must be " + why + ".");

    /// <summary>
    /// Only JSON true or false count; a string such as "true" or a missing property yields null,
    /// which callers treat as absent.
    /// </summary>
    public bool? Bool(string name) =>
        Input.TryGetProperty(name, out JsonElement value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
        ? value.GetBoolean()
        : null;

    /// <summary>
    /// Only JSON numbers that fit in a long are accepted; a fractional value like 3.5, an
    /// out-of-range number or the string "5" all yield null.
    /// </summary>
    public long? Number(string name) =>
        Input.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out long number)
        ? number
        : null;

    /// <summary>
    /// Non-string items are dropped without error, so ["a", 1, "b"] gives ["a", "b"]; a non-array
    /// gives null, while an empty array gives an empty list.
    /// </summary>
    public IReadOnlyList<string>? List(string name) =>
        Input.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Array
        ? [.. value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!)]
        : null;

    public JsonElement? Json(string name) => RemoteAdmin.Json(Input, name);
}

/// <summary>
/// One of the parity tools: resolve the destination, turn a dead end into the sentence you read here.
///
/// <para>A tool is its contract plus <see cref="RunAsync"/> — there is nothing else to write.</para>
/// </summary>
internal abstract class RemoteParityTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Checked up front because RemoteCall reads the originating session and owner from the
        // context.
        ArgumentNullException.ThrowIfNull(context);

        (Taldenix.OAuthBroker.Client.RelayClientInfo? destination, string text) =
            RemoteTools.Resolve(link, RemoteTools.Text(input, "destination"));
        // Resolution failures return the resolver's own text and never build a RemoteCall, so
        // RunAsync always has a destination.
        if (destination is null)
        {
            return AgentToolResult.Error(text);
        }

        try
        {
            // Only the exception types listed in the filter become error results; anything else
            // propagates out of ExecuteAsync to the caller.
            return await RunAsync(new RemoteCall(link, destination, input, context), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or System.Text.Json.JsonException
                or RemoteErrorException
                or RemoteUnavailableException
                or TimeoutException
                or Taldenix.OAuthBroker.Client.RelayFrameTooLargeException
                or System.IO.IOException
                or UnauthorizedAccessException
                or KeyNotFoundException)
        {
            // A timeout names the destination, e.g. a destination named "build-box" gives
            // "build-box did not answer."; remote errors show their Shown text, everything else
            // its Message.
            string shown = exception switch
            {
                TimeoutException => destination.Name + " did not answer.",
                RemoteErrorException error => error.Shown,
                _ => exception.Message,
            };
            return AgentToolResult.Error(shown);
        }
    }

    // -------------------------------------------------------------------- internals

    protected abstract Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken);
}

// ---------------------------------------------------------------------------
// The settings pages and the administration behind them
// ---------------------------------------------------------------------------

internal sealed class RemoteSettingsPageReadTool(RemoteLink link) : RemoteParityTool(link)
{
    protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
    {
        // A missing or unknown settingsPage falls to the default arm and throws, which
        // ExecuteAsync reports as an error; only "tool-sources" carries an argument, an optional
        // projectId that is null when absent or unreadable as an id.
        return call.Text("settingsPage") switch
        {
            "usage" => call.SendAsync("usage.read", RemoteEmpty.Value, "usage", "Model usage by plugin.", cancellationToken),
            "topics" => call.SendAsync("topics.read", RemoteEmpty.Value, "topics", "Message bus topics.", cancellationToken),
            "about" => call.SendAsync("about.read", RemoteEmpty.Value, "about", "About.", cancellationToken),
            "auth-server" => call.SendAsync("authserver.read", RemoteEmpty.Value, "authserver",
                "The authentication server's accounts.", cancellationToken),
            "tool-sources" => call.SendAsync("toolsources.read", new RemoteProjectScope(call.Id("projectId")),
                "toolsources", "Tool sources.", cancellationToken),
            _ => throw new ArgumentException(
                "settingsPage must be usage, topics, about, auth-server or tool-sources."),
        };
    }
}

/// Act on an account from the auth server — approval, denial, disabling.
internal sealed class RemoteAuthServerActTool(RemoteLink link) : RemoteParityTool(link)
{
    protected override async Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
    {
        // The action is validated before the revision, and accountId is read only while the
        // request is built, so a call missing all three reports the action first.
        string action = call.Action("approve", "deny", "disable");
        long expected = call.Number("expectedRevision")
            ?? throw new ArgumentException("expectedRevision must be the account's revision from remote_settings_page_read.");

        // The revision travels with the request so the destination can compare it with the
        // account's current one before acting.
        var acted = (await call.RequestAsync(
                "authserver.act",
                new RemoteAuthServerAct(call.Required("accountId", "an account id from remote_settings_page_read"), action, expected),
                "authserver.acted", cancellationToken).ConfigureAwait(false))
            .Read<RemoteAuthServerActed>();
        // A successful exchange can still carry an Error in its answer; that is surfaced as an
        // error result instead of "Done.".
        return acted.Error is { } error ? AgentToolResult.Error(error) : RemoteCall.Data("Done.", acted);
    }
}

/// A theme: list, use, import a pack, delete, or set the raw typography.
internal sealed class RemoteThemeTool(RemoteLink link, IAttachments attachments, IFileAccess files)
    : RemoteParityTool(link)
{
    protected override async Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
    {
        // Action limits the value to these five words, so the default branch is reached only for
        // "typography".
        switch (call.Action("read", "use", "import", "delete", "typography"))
        {
            case "read":
                return await call.SendAsync("theme.read", RemoteEmpty.Value, "themes", "The themes.", cancellationToken)
                    .ConfigureAwait(false);
            case "use":
                return await call.SendAsync("theme.use",
                    new RemoteThemeKey(call.Required("themeKey", "a theme key from read")),
                    "ok", "The theme is in use.", cancellationToken).ConfigureAwait(false);
            case "import":
                // The attachment is uploaded first and only its returned id goes in the import
                // request; a refused grant stops the call before anything is sent.
                Guid file = await call.UploadAttachedAsync(attachments, files, cancellationToken).ConfigureAwait(false);
                return await call.SendAsync("theme.import", new RemoteImport(file),
                    "theme", "The theme import ended.", cancellationToken).ConfigureAwait(false);
            case "delete":
                return await call.SendAsync("theme.delete",
                    new RemoteThemeKey(call.Required("themeKey", "a theme key from read")),
                    "theme", "The theme deletion ended.", cancellationToken).ConfigureAwait(false);
            default:
                return await call.SendAsync("theme.typography",
                    new RemoteTypography(call.Required("typography", "the typography overrides as JSON")),
                    "ok", "The typography is saved.", cancellationToken).ConfigureAwait(false);
        }
    }
}

/// The embedding engines: list them, or choose one.
internal sealed class RemoteEmbeddingTool(RemoteLink link) : RemoteParityTool(link)
{
    protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
    {
        // Any value other than "read" is "set"; a missing or empty remoteConnectionId is sent as
        // null.
        return call.Action("read", "set") == "read"
            ? call.SendAsync("embedding.read", RemoteEmpty.Value, "embedding", "The embedding engines.",
                cancellationToken)
            : call.SendAsync("embedding.set",
                new RemoteEmbeddingSet(call.OptionalText("remoteConnectionId") is { Length: > 0 } id ? id : null),
                "ok", "The embedding engine is chosen.", cancellationToken);
    }
}

/// Blocked actions: list them, add one, change one, remove one.
internal sealed class RemoteBlockedActionsTool(RemoteLink link) : RemoteParityTool(link)
{
    protected override async Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
    {
        string action = call.Action("read", "add", "update", "remove");
        if (action == "read")
        {
            return await call.SendAsync("rules.read", RemoteEmpty.Value, "rules", "The blocked actions.",
                cancellationToken).ConfigureAwait(false);
        }

        // The request shape depends on the action: add sends (null, rule, null), update sends (id,
        // rule, hash), remove sends (id, null, hash); ruleId is checked before ruleHash, so a call
        // lacking both reports ruleId.
        RemoteBlockedRule? rule = action == "remove"
            ? null
            : new RemoteBlockedRule(Optional(call.OptionalText("effect")), Optional(call.OptionalText("match")));
        string? ruleId = action == "add" ? null : call.Required("ruleId", "a blocked action's id from read");
        string? ruleHash = action == "add" ? null : call.Required("ruleHash", "the blocked action's hash from read");
        return await call.SendAsync("rules.change", new RemoteRuleChange(ruleId, rule, ruleHash),
            "rule", "The blocked actions changed.", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike Required, whitespace-only text counts as absent here, so "effect": " " is sent as
    /// null.
    /// </summary>
    private static string? Optional(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}

/// Tool sources: list them, switch one on and off, run an action, read an instance's log.
internal sealed class RemoteToolSourcesTool(RemoteLink link) : RemoteParityTool(link)
{
    protected override async Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
    {
        string action = call.Action("read", "switch", "run", "log");
        if (action == "read")
        {
            return await call.SendAsync("toolsources.read", new RemoteProjectScope(call.Id("projectId")), "toolsources",
                "Tool sources.", cancellationToken).ConfigureAwait(false);
        }

        // Plugin and source are required by all three non-read actions, so they are checked before
        // the action-specific arguments.
        string plugin = call.Required("remotePluginId", "the source's plugin from read");
        string source = call.Required("toolSourceId", "the source's id from read");
        // Empty strings are normalized to null so an empty sourceKey or controlKey is sent the
        // same as a missing one.
        string? key = call.OptionalText("sourceKey") is { Length: > 0 } text ? text : null;
        string? control = call.OptionalText("controlKey") is { Length: > 0 } value ? value : null;
        switch (action)
        {
            case "switch":
                // Switching needs a project, whereas "run" takes projectId as optional and may
                // send null.
                var target = new RemoteToolSourceSwitchTarget(plugin, source, key, control,
                    call.RequiredId("projectId", "the project whose switch changes"));
                return await call.SendAsync("toolsources.switch", new RemoteToolSourceSwitch(target,
                        call.Bool("sourceEnabled") ?? throw new ArgumentException("sourceEnabled must be true or false.")),
                    "ok", "The switch changed.", cancellationToken).ConfigureAwait(false);
            case "run":
                return await call.SendAsync("toolsources.action", new RemoteToolSourceRun(
                        new RemoteToolSourceActionTarget(plugin, source, key, control,
                            call.Required("commandId", "an action's command id from read")),
                        call.Id("projectId")), "ok", "The action ran.", cancellationToken).ConfigureAwait(false);
            default:
                // sourceKey is mandatory only for the log; logAfterSequence defaults to 0 when
                // absent or not an integer.
                return await call.SendAsync("toolsources.log", new RemoteToolSourceLogRead(plugin, source,
                        key ?? throw new ArgumentException("sourceKey must be an instance's key from read."),
                        call.Number("logAfterSequence") ?? 0), "toolsources.log", "The instance's log.",
                    cancellationToken).ConfigureAwait(false);
        }
    }
}
