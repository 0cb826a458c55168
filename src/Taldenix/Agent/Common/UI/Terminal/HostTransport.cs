/*
 * A terminal transport with no process behind it. Bytes the terminal sends leave through the
 * constructor's input callback, resize requests go to the resized callback, and output reaches the
 * terminal only when Deliver raises DataReceived. Start, stop and dispose only set IsRunning. The
 * nested Factory returns this one shared instance for the matching transport id.
 */
using TeltaLia.Terminal;

namespace Taldenix.Agent.Common.UI.Terminal;

/// <summary>A Terminal transport that carries bytes to and from in-app process views.</summary>
internal sealed class HostTransport(Action<ReadOnlyMemory<byte>> input, Action<TerminalSessionDimensions> resized)
    : ITerminalTransport
{
    public const string Id = "taldenix-host";

    public bool IsRunning { get; private set; }

    public event Action<byte[], int>? DataReceived;

    /// <summary>
    /// The accessors discard every handler, so subscribing does nothing and the event is never
    /// raised.
    /// </summary>
    public event Action<int>? ProcessExited
    {
        add { }
        remove { }
    }

    /// <summary>Feed output through the transport's receive path.</summary>
    public void Deliver(byte[] output) => DataReceived?.Invoke(output, output.Length);

    public ValueTask StartAsync(ITerminalTransportOptions options, CancellationToken cancellationToken = default)
    {
        IsRunning = true;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The span cannot outlive the call, so its bytes are copied into an array before they reach
    /// the callback.
    /// </summary>
    public void SendInput(ReadOnlySpan<byte> utf8) => input(utf8.ToArray());

    public void Resize(TerminalSessionDimensions dimensions) => resized(dimensions);

    public ValueTask StopAsync()
    {
        IsRunning = false;
        return ValueTask.CompletedTask;
    }

    public void Dispose() => IsRunning = false;

    internal sealed record Options(TerminalSessionDimensions Dimensions) : ITerminalTransportOptions
    {
        public string TransportId => Id;
    }

    internal sealed class Factory(HostTransport transport) : ITerminalTransportFactory
    {
        public ITerminalTransport Create(ITerminalTransportOptions options)
        {
            // Options whose TransportId is anything other than Id throw NotSupportedException.
            return options.TransportId == Id
                ? transport
                : throw new NotSupportedException($"Transport {options.TransportId} is not offered.");
        }
    }
}
