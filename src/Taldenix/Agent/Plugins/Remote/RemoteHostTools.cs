/*
 * Three agent tools that act on remote hosts. The update and status tools go through
 * RemoteAdmin.RequestAsync, which yields either a reply message or a denial result. The push tool
 * instead resolves a destination by name and hands the work to RemoteHostUpdates, turning its
 * known failures into error results.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Ask a host to update one of its projects.</summary>
internal sealed class RemoteHostUpdateTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input,
        AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        if (RemoteTools.Id(input, "projectId") is not Guid projectId)
            return AgentToolResult.Error("projectId must be a project id from remote_destinations.");
        // A fresh id is made here and both sent inside the request and returned to the caller, so
        // the id the caller gets matches the one the host receives.
        string updateId = Guid.NewGuid().ToString("D");
        var (_, denied) = await RemoteAdmin.RequestAsync(link, input, "host.update",
            new RemoteHostUpdate(updateId, projectId), "ok", cancellationToken)
            .ConfigureAwait(false);
        return denied ?? RemoteTools.Json(new { updateId });
    }
}

/// <summary>Push a project to a named host.</summary>
internal sealed class RemoteHostPushTool(RemoteLink link, RemoteHostUpdates updates) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input,
        AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Resolve yields either a destination or a problem message, and the null-forgiving use of
        // problem relies on it being set whenever destination is null.
        var (destination, problem) = RemoteTools.Resolve(link, RemoteTools.Text(input, "destination"));
        if (destination is null) return AgentToolResult.Error(problem!);
        if (RemoteTools.Id(input, "projectId") is not Guid projectId)
            return AgentToolResult.Error("projectId must be a project id from remote_destinations.");
        try
        {
            // Here the update id comes back from PushAsync rather than being made locally as in
            // the update tool.
            string name = await updates.PushAsync(destination, projectId, cancellationToken).ConfigureAwait(false);
            return RemoteTools.Json(new { updateId = name });
        }
        catch (Exception e) when (e is RemoteErrorException or RemoteUnavailableException
            or InvalidOperationException or IOException)
        {
            // Only the listed exception types become error results carrying their message; a
            // TimeoutException gets a message naming the destination, and any other exception
            // propagates to the caller.
            return AgentToolResult.Error(e.Message);
        }
        catch (TimeoutException) { return AgentToolResult.Error(destination.Name + " did not answer."); }
    }
}

/// <summary>Ask a host for its status.</summary>
internal sealed class RemoteHostStatusTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input,
        AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var (message, denied) = await RemoteAdmin.RequestAsync(link, input, "host.status",
            RemoteEmpty.Value, "host.status", cancellationToken).ConfigureAwait(false);
        // On success the reply body's raw JSON is returned unchanged, which relies on message
        // being non-null whenever denied is null.
        return denied ?? AgentToolResult.Ok(message!.Body.GetRawText());
    }
}
