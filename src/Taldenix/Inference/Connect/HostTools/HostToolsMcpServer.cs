using System.Text.Json;
using Taldenix.LocalServices;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Taldenix.Inference.Connect.HostTools;

/// <summary>A stdio MCP server that serves its session's host tools from the host-tools service.</summary>
/// <remarks>
/// <para>
/// The host-tools service is the sole tool implementation: the server only
/// bridges MCP to the service's already tool-shaped responses.
/// </para>
/// <para>
/// The service is connected lazily: listing and calling tools both need the
/// service, so both requests trigger the connection, which runs once and is shared.
/// </para>
/// </remarks>
internal static class HostToolsMcpServer
{
    /// <summary>Serves the session's tools over <paramref name="transport"/> until cancellation.</summary>
    internal static async Task RunAsync(
        ITransport transport,
        string? session,
        string? folder,
        Func<CancellationToken, Task<HostToolsClient>> connect,
        CancellationToken token)
    {
        // Without a folder the session is treated as absent, so tools list empty and calls fail
        // without connecting.
        if (folder is null) session = null;
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The connection starts on the first list or call and is shared; it uses the lifetime
        // token so it stops when the server ends, not when one request is cancelled.
        var client = new Microsoft.VisualStudio.Threading.AsyncLazy<HostToolsClient>(() => connect(lifetime.Token), null);
        var options = new McpServerOptions
        {
            ServerInfo = new Implementation
            {
                Name = "taldenix-host-tools",
                Version = typeof(HostToolsMcpServer).Assembly.GetName().Version?.ToString(),
            },
            // An absent session leaves the tool set empty.
            Capabilities = new ServerCapabilities { Tools = new ToolsCapability() },
            Handlers = new McpServerHandlers
            {
                ListToolsHandler = async (_, cancellationToken) =>
                    session is null
                        ? new ListToolsResult { Tools = [] }
                        : Read<ListToolsResult>(await (await client.GetValueAsync(cancellationToken).ConfigureAwait(false))
                            .ListAsync(session, cancellationToken).ConfigureAwait(false)),
                CallToolHandler = async (request, cancellationToken) =>
                {
                    if (session is null) return Failure("This agent session offers no host tools.");
                    try
                    {
                        // WaitAsync lets this request give up while the shared connection keeps
                        // running for later requests.
                        var service = await client.GetValueAsync(cancellationToken).ConfigureAwait(false);
                        var wireRequest = JsonSerializer.SerializeToElement(
                            request.Params, McpJsonUtilities.DefaultOptions);
                        var wire = await service
                            .CallAsync(session, wireRequest, cancellationToken).ConfigureAwait(false);
                        return Read<CallToolResult>(wire);
                    }
                    catch (ServiceProtocolException exception) when (exception.Code == Taldenix.LocalServices.Contracts.ServiceErrorCode.NotFound)
                    {
                        // A missing service becomes a tool error the agent can read rather than a
                        // protocol failure.
                        return Failure("Host tools are unavailable: no host-tools service is set up in " + folder + ".");
                    }
                    catch (IOException exception)
                    {
                        // Other IO failures reach the agent as an error result carrying the
                        // exception's message.
                        return Failure(exception.Message);
                    }
                }
            }
        };
        try
        {
            await using var server = McpServer.Create(transport, options);
            await server.RunAsync(lifetime.Token).ConfigureAwait(false);
        }
        finally
        {
            // Cancel first so a connection still in progress stops before its client is awaited
            // and disposed.
            await lifetime.CancelAsync().ConfigureAwait(false);
            if (client.IsValueCreated)
            {
                // A connection cancelled by the step above throws here; that is expected during
                // shutdown and is ignored. So is a connection that failed: its requests already
                // saw the failure, and there is no client to dispose.
                bool connected = false;
                try
                {
                    var service = await client.GetValueAsync().ConfigureAwait(false);
                    connected = true;
                    await service.DisposeAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception) when (!connected) { }
            }
        }
    }

    /// <summary>
    /// A JSON null from the service throws instead of returning a null result.
    /// </summary>
    private static T Read<T>(JsonElement json) =>
        JsonSerializer.Deserialize<T>(json, McpJsonUtilities.DefaultOptions)
        ?? throw new InvalidDataException("The host-tools service returned an empty " + typeof(T).Name + ".");

    private static CallToolResult Failure(string message) => new()
    {
        Content = [new TextContentBlock { Text = message }],
        IsError = true
    };
}
