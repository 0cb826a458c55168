/*
 * Runs an MCP connection over a child process's standard streams. McpStdioTransport reads stdout
 * through McpFraming.LinesAsync and turns each non-empty line into an inbound message. It writes
 * each outbound message, followed by a newline, under a one-at-a-time lock. Standard error is
 * either drained or handed to a supplied callback. McpFraming splits bytes on CR, LF or CRLF with
 * a 16 MiB per-line cap, and applies the same cap to encoded outbound messages.
 */
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;
using Taldenix.Mcp.Contracts;
using Taldenix.Persist;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Origin stays null on the stdio transport, which reports CarriesOrigin as false.
/// </summary>
internal readonly record struct McpInbound(ReadOnlyMemory<byte> Message, long? Origin = null);

internal sealed class McpStdioTransport : IMcpTransport
{
    private readonly IProcessSession process;
    private readonly Task errors;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Serializes SendAsync so that a message body and its trailing newline are never interleaved
    /// with another send.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1);
    /// <summary>
    /// Set to 1 by the first DisposeAsync; any later call returns at once.
    /// </summary>
    private int disposed;

    internal McpStdioTransport(IProcessSession process, Func<Stream, CancellationToken, Task>? errors = null)
    {
        this.process = process;
        // Without a callback, stderr is copied to Stream.Null until lifetime is cancelled; a
        // callback runs on the thread pool with that same token.
        this.errors = errors is null
            ? process.StandardError.CopyToAsync(Stream.Null, lifetime.Token)
            : Task.Run(() => errors(process.StandardError, lifetime.Token), CancellationToken.None);
    }

    public bool CarriesOrigin => false;

    public void SetProtocolVersion(string version)
    {
    }

    public async IAsyncEnumerable<McpInbound> ReadAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var line in McpFraming.LinesAsync(process.StandardOutput, cancellationToken).ConfigureAwait(false))
        {
            // Blank lines, such as those from consecutive line breaks, are skipped rather than
            // passed on as empty messages.
            if (line.Length > 0)
            {
                yield return new McpInbound(Encoding.UTF8.GetBytes(line));
            }
        }
    }

    public async Task SendAsync(ReadOnlyMemory<byte> message, long? requestId, CancellationToken cancellationToken, McpRequestDeadline? deadline = null)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (deadline is not null)
            {
                // Marked before the write starts, so it stays set even if the write then fails or
                // is cancelled.
                deadline.Dispatched = true;
            }
            await process.StandardInput.WriteAsync(message, cancellationToken).ConfigureAwait(false);
            // The newline ends the frame for the peer's line reader; Encode produces unindented
            // JSON, which contains no raw line breaks.
            await process.StandardInput.WriteAsync(Encoding.UTF8.GetBytes("\n"), cancellationToken).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writes.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        await lifetime.CancelAsync().ConfigureAwait(false);

        // EOF the stdin pipe first: most stdio children shut down on stdin closure alone.
        process.StandardInput.Dispose();
        try
        {
            // Shutdown escalates in steps, each allowed two seconds: stdin closure, then
            // RequestStopAsync, then ForceStopAsync.
            await process.WaitForExitAsync(default).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            await process.RequestStopAsync(default).ConfigureAwait(false);
            try
            {
                await process.WaitForExitAsync(default).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                await process.ForceStopAsync(default).ConfigureAwait(false);
            }
        }

        await process.DisposeAsync().ConfigureAwait(false);
        try
        {
            // The error reader was cancelled above, so its OperationCanceledException is expected
            // and swallowed; other exceptions propagate.
            await errors.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // Disposed only after the error task has finished using its token.
        lifetime.Dispose();
        writes.Dispose();
    }
}

internal static class McpFraming
{
    internal const int MaxMessage = 16 * 1024 * 1024;

    internal static async IAsyncEnumerable<string> LinesAsync(Stream stream, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var line = new MemoryStream();
        var pendingCarriageReturn = false;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            for (var i = 0; i < read; i++)
            {
                var value = buffer[i];
                // Drops the LF of a CRLF pair, even when the pair is split across two reads,
                // because the CR already ended the line.
                if (value == '\n' && pendingCarriageReturn)
                {
                    pendingCarriageReturn = false;
                    continue;
                }

                pendingCarriageReturn = value == '\r';
                if (value is (byte)'\n' or (byte)'\r')
                {
                    // Strict decoding throws on invalid UTF-8. For example, the bytes "a\r\nb"
                    // yield "a" here and then "b" at end of stream.
                    yield return new UTF8Encoding(false, true).GetString(line.GetBuffer(), 0, checked((int)line.Length));
                    line.SetLength(0);
                    continue;
                }

                // Checked before appending, so a line may hold exactly MaxMessage (16,777,216)
                // bytes; the next non-break byte throws.
                if (line.Length >= MaxMessage)
                {
                    throw new InvalidDataException("MCP message size limit exceeded.");
                }

                line.WriteByte(value);
            }
        }

        // A final line with no terminator is still yielded when the stream ends.
        if (line.Length > 0)
        {
            yield return new UTF8Encoding(false, true).GetString(line.GetBuffer(), 0, checked((int)line.Length));
        }
    }

    internal static ReadOnlyMemory<byte> Encode<T>(T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        // Outbound messages share the inbound line limit.
        if (bytes.Length > MaxMessage)
        {
            throw new InvalidDataException("MCP request size limit exceeded.");
        }

        return bytes;
    }
}
