/*
 * Serves a crash.read request over the remote link for an agent tool: it takes the report path and
 * optional cursor from the input and returns the reply body as raw JSON text.
 */
using System.Text.Json;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Crash Reports over remote admin are reports: only reading.
/// </summary>

internal sealed class RemoteCrashReadTool(RemoteLink link) : IAgentToolHandler
{
    private RemoteLink link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var report = RemoteTools.Text(input, "remoteCrashReport");
        // An empty path fails here, before any request is sent.
        if (report.Length == 0)
        {
            return AgentToolResult.Error("remoteCrashReport must be a crash report path from remote_diagnostics_read.");
        }
        var (message, rejection) = await RemoteAdmin.RequestAsync(link, input, "crash.read",
            new RemoteCrashRead(report, RemoteAdmin.OptionalText(input, "cursor")), "crash", cancellationToken).ConfigureAwait(false);
        // A non-null rejection is returned in place of the reply body.
        return rejection ?? AgentToolResult.Ok(message.Body.GetRawText());
    }
}
