/*
 * Transport contract: an async stream of inbound messages, raw byte sends with an optional request
 * id and deadline, and async disposal.
 */
namespace Taldenix.Agent.Plugins.Mcp;

internal interface IMcpTransport : IAsyncDisposable
{
    bool CarriesOrigin { get; }

    IAsyncEnumerable<McpInbound> ReadAsync(CancellationToken cancellationToken);

    Task SendAsync(ReadOnlyMemory<byte> message, long? requestId, CancellationToken cancellationToken, McpRequestDeadline deadline = null);

    void SetProtocolVersion(string version);
}
