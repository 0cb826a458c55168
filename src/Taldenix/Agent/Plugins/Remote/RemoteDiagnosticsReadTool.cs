/*
 * Two agent tool handlers forward a tool call over a RemoteLink to the Harness and return the
 * reply's raw JSON body as the tool result. Each one passes a request kind, a payload and a label
 * to RemoteAdmin.RequestAsync. A refusal result from that call is returned unchanged; otherwise
 * the message body text becomes an Ok result.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteDiagnosticsReadTool : IAgentToolHandler
{
    private readonly RemoteLink link;

    public RemoteDiagnosticsReadTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input,
        AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Diagnostics takes no arguments, so the empty payload is sent whatever the input holds.
        var (message, refused) = await RemoteAdmin.RequestAsync(link, input,
            "diagnostics.read", RemoteEmpty.Value, "diagnostics", cancellationToken).ConfigureAwait(false);
        return refused ?? AgentToolResult.Ok(message.Body.GetRawText());
    }
}

internal sealed class RemoteLogsReadTool : IAgentToolHandler
{
    private readonly RemoteLink link;

    public RemoteLogsReadTool(RemoteLink link) => this.link = link;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input,
        AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Filters come from the tool input. The run id is read with RemoteTools.Id, the other
        // filters are optional text, and a missing logLevel becomes "Warning".
        var (message, refused) = await RemoteAdmin.RequestAsync(link, input, "logs.read",
            new RemoteLogsRead(RemoteTools.Id(input, "remoteRunId"),
                RemoteAdmin.OptionalText(input, "remotePluginId"),
                RemoteAdmin.OptionalText(input, "logLevel") ?? "Warning",
                RemoteAdmin.OptionalText(input, "logText"),
                RemoteAdmin.OptionalText(input, "cursor")),
            "logs", cancellationToken).ConfigureAwait(false);
        return refused ?? AgentToolResult.Ok(message.Body.GetRawText());
    }
}
