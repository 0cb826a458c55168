// The chat tools of the remote session and worker plugin: keep, change,
// remove and stop an ordinary remote session, and its Claude worker.
namespace Taldenix.Agent.Plugins.Remote;

using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

/// <summary>The names of the creation, worker and model-route tools.</summary>
internal static class RemoteSessionTools
{
    /// <summary>Keep a session in a project.</summary>
    internal const string Create = "remote_session_create";

    /// <summary>Change a session: title, permission and model key.</summary>
    internal const string Change = "remote_session_change";

    /// <summary>Archive a session, or delete it and its transcript.</summary>
    internal const string Remove = "remote_session_remove";

    /// <summary>Stop a session's run.</summary>
    internal const string Stop = "remote_session_stop";

    /// <summary>List a session's Claude workers.</summary>
    internal const string WorkerList = "remote_worker_list";

    /// <summary>Start a Claude worker on a task.</summary>
    internal const string WorkerStart = "remote_worker_start";

    /// <summary>Stop a Claude worker.</summary>
    internal const string WorkerStop = "remote_worker_stop";

    /// <summary>
    /// Parse an optional model route, or show why it is not one.
    /// </summary>
    internal static (RemoteModelRoute? Route, AgentToolResult? Error) Model(JsonElement input)
    {
        // Reads the optional remoteModel key. A null key gives (null, null), which callers read as
        // no route named and not as an error.
        string key = RemoteAdmin.OptionalText(input, "remoteModel");
        if (key is null)
            return (null, null);

        // Route gives null for a key it does not know. An unknown key therefore yields (null,
        // Error), and a known key yields (route, null); the two slots are never both filled.
        RemoteModelRoute route = RemoteProjectTools.Route(key);
        return route is null
            ? (null, AgentToolResult.Error("remoteModel must be a model key from remote_project_read."))
            : (route, null);
    }
}

/// <summary>Keep an ordinary session against the other Harness.</summary>
internal sealed class RemoteSessionCreateTool : IAgentToolHandler
{
    /// <summary>
    /// The connection every request of this tool is sent over. The constructor hands it in once,
    /// and each tool class below keeps its own link in the same way.
    /// </summary>
    private readonly RemoteLink link;

    public RemoteSessionCreateTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        Guid? project = RemoteTools.Id(input, "projectId");
        // The pattern refuses a null result from RemoteTools.Id and binds the Guid value to id, so
        // the request below always carries a real project id.
        if (project is not { } id)
            return AgentToolResult.Error("projectId must be a project id from remote_destinations.");

        (RemoteMessage response, AgentToolResult? ack) = await RemoteAdmin.RequestAsync(this.link, input,
            "session.create", new RemoteSessionCreate(id), "session", cancellationToken).ConfigureAwait(false);
        // A non-null ack from RequestAsync is returned as it stands. Only without one is the reply
        // body passed back, as its raw JSON text.
        return ack ?? AgentToolResult.Ok(response.Body.GetRawText());
    }
}

/// <summary>Change a session's title, permission and model.</summary>
internal sealed class RemoteSessionChangeTool : IAgentToolHandler
{
    private readonly RemoteLink link;

    public RemoteSessionChangeTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        Guid? session = RemoteTools.Id(input, "sessionId");
        if (session is not { } id)
            return AgentToolResult.Error("sessionId must be a session id from remote_destinations.");

        (RemoteModelRoute? routed, AgentToolResult? routeError) = RemoteSessionTools.Model(input);
        // The route is checked before the other fields, so a bad remoteModel is reported even when
        // a title or permission is also given.
        if (routeError is not null)
            return routeError;

        // A null from OptionalText is what the check below counts as a field that was not named.
        string title = RemoteAdmin.OptionalText(input, "sessionTitle");
        string permission = RemoteAdmin.OptionalText(input, "permissionMode");
        // At least one of the three fields must be named. A call with only sessionId is refused
        // here, before any request is sent. Any field left null stays null in the change.
        if (title is null && permission is null && routed is null)
            return AgentToolResult.Error("Name sessionTitle, permissionMode or remoteModel to change.");

        RemoteSessionChange change = new(id, title, permission, routed);
        (RemoteMessage response, AgentToolResult? ack) = await RemoteAdmin.RequestAsync(this.link, input,
            "session.change", change, "session", cancellationToken).ConfigureAwait(false);
        return ack ?? AgentToolResult.Ok(response.Body.GetRawText());
    }
}

/// <summary>Archive a session, or delete it and its transcript.</summary>
internal sealed class RemoteSessionRemoveTool : IAgentToolHandler
{
    private readonly RemoteLink link;

    public RemoteSessionRemoveTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        Guid? session = RemoteTools.Id(input, "sessionId");
        if (session is not { } id)
            return AgentToolResult.Error("sessionId must be a session id from remote_destinations.");

        // Only a JSON true literal selects deletion. A missing flag, false, the string "true" or
        // the number 1 all archive instead.
        bool delete = input.TryGetProperty("deleteTranscript", out JsonElement flag) && flag.ValueKind == JsonValueKind.True;
        (_, AgentToolResult? ack) = await RemoteAdmin.RequestAsync(this.link, input,
            delete ? "session.delete" : "session.archive",
            new RemoteSessionRef(id), "ok", cancellationToken).ConfigureAwait(false);
        // The reply itself is discarded. Success is reported as a fixed object,
        // {"result":"deleted"} or {"result":"archived"}, matching the operation that was sent.
        return ack ?? RemoteTools.Json(new { result = delete ? "deleted" : "archived" });
    }
}

/// <summary>Stop a remote session's run.</summary>
internal sealed class RemoteSessionStopTool : IAgentToolHandler
{
    private readonly RemoteLink link;

    public RemoteSessionStopTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        Guid? session = RemoteTools.Id(input, "sessionId");
        if (session is not { } id)
            return AgentToolResult.Error("sessionId must be a session id from remote_destinations.");

        (RemoteMessage response, AgentToolResult? ack) = await RemoteAdmin.RequestAsync(this.link, input,
            "session.stop", new RemoteSessionRef(id), "ok", cancellationToken).ConfigureAwait(false);
        // As in the other tools, the stop reply body goes back raw unless an ack takes its place.
        return ack ?? AgentToolResult.Ok(response.Body.GetRawText());
    }
}

/// <summary>List a session's Claude workers.</summary>
internal sealed class RemoteWorkerListTool : IAgentToolHandler
{
    private readonly RemoteLink link;

    public RemoteWorkerListTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        Guid? session = RemoteTools.Id(input, "sessionId");
        if (session is not { } id)
            return AgentToolResult.Error("sessionId must be a session id from remote_destinations.");

        (RemoteMessage response, AgentToolResult? ack) = await RemoteAdmin.RequestAsync(this.link, input,
            "workers.list", new RemoteWorkersList(id), "workers", cancellationToken).ConfigureAwait(false);
        // The workers list is returned as the raw reply body. The stop tool's error text points
        // callers here for worker ids.
        return ack ?? AgentToolResult.Ok(response.Body.GetRawText());
    }
}

/// <summary>Start a Claude worker on a task.</summary>
internal sealed class RemoteWorkerStartTool : IAgentToolHandler
{
    private readonly RemoteLink link;

    public RemoteWorkerStartTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        Guid? session = RemoteTools.Id(input, "sessionId");
        if (session is not { } id)
            return AgentToolResult.Error("sessionId must be a session id from remote_destinations.");

        string task = RemoteTools.Text(input, "task");
        // Whitespace-only text such as "   " counts as empty, so a worker is never started without
        // a task.
        if (string.IsNullOrWhiteSpace(task))
            return AgentToolResult.Error("task must not be empty.");

        (RemoteModelRoute? routed, AgentToolResult? routeError) = RemoteSessionTools.Model(input);
        // The route is checked after the task. With both an empty task and a bad model key, only
        // the task error is shown.
        if (routeError is not null)
            return routeError;

        // workerName is optional and may be sent as null. routed is null when no remoteModel was
        // given.
        RemoteWorkerStart start = new(id, task,
            RemoteAdmin.OptionalText(input, "workerName"), routed);
        (RemoteMessage response, AgentToolResult? ack) = await RemoteAdmin.RequestAsync(this.link, input,
            "worker.start", start, "ok", cancellationToken).ConfigureAwait(false);
        // Only the new worker's id is read out of the reply, giving {"id": ...} rather than the
        // whole body.
        return ack ?? RemoteTools.Json(new { id = response.Read<RemoteWorkerStarted>().WorkerId });
    }
}

/// <summary>Stop a Claude worker.</summary>
internal sealed class RemoteWorkerStopTool : IAgentToolHandler
{
    private readonly RemoteLink link;

    public RemoteWorkerStopTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The id comes from remoteWorkerId, not sessionId. Below, it is sent wrapped in the same
        // RemoteSessionRef shape that the session tools use.
        Guid? worker = RemoteTools.Id(input, "remoteWorkerId");
        if (worker is not { } id)
            return AgentToolResult.Error("remoteWorkerId must be a worker id from remote_worker_list.");

        (_, AgentToolResult? ack) = await RemoteAdmin.RequestAsync(this.link, input,
            "worker.stop", new RemoteSessionRef(id), "ok", cancellationToken).ConfigureAwait(false);
        // As with removal, the reply is dropped, and a fixed {"result":"stopped"} is returned when
        // no ack comes back.
        return ack ?? RemoteTools.Json(new { result = "stopped" });
    }
}
