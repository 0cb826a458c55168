/*
 * Removes one configured remote connection: the id comes from the tool input, an empty id is
 * refused before anything is sent, and otherwise a connection.remove request goes over the link.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Remove one configured connection.</summary>
internal sealed class RemoteConnectionRemoveTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input,
        AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        string id = RemoteTools.Text(input, "remoteConnectionId");
        if (id.Length == 0)
            return AgentToolResult.Error("remoteConnectionId must be a connection id from remote_config_read.");
        var (_, denied) = await RemoteAdmin.RequestAsync(link, input, "connection.remove",
            new RemoteConnectionRemove(id), "ok", cancellationToken).ConfigureAwait(false);
        // The reply itself is discarded; a non-null denial result is returned in place of the
        // fixed ok status.
        return denied ?? RemoteTools.Json(new { status = "ok" });
    }
}
