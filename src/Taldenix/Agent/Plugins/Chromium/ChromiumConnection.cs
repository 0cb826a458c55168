/*
 * Wraps one ChromiumClient and re-raises its Closed and EventReceived events with this wrapper as
 * the sender, so ChromiumBrowser can compare that sender with its current connection. Disposal
 * unhooks both handlers before disposing the client.
 */
using Taldenix.Chromium.Client;
using Taldenix.Chromium.Contracts;

namespace Taldenix.Agent.Plugins.Chromium;

internal sealed class ChromiumConnection : IAsyncDisposable
{
    internal ChromiumConnection(ChromiumClient client)
    {
        Client = client;
        client.Closed += OnClosed;
        client.EventReceived += OnEvent;
    }

    internal ChromiumClient Client { get; }

    internal bool IsClosed => Client.IsClosed;

    internal event EventHandler? Closed;

    internal event EventHandler<ChromiumEvent>? EventReceived;

    private void OnClosed(object? sender, EventArgs args) => Closed?.Invoke(this, args);

    private void OnEvent(object? sender, ChromiumEvent value) => EventReceived?.Invoke(this, value);

    public async ValueTask DisposeAsync()
    {
        Client.Closed -= OnClosed;
        Client.EventReceived -= OnEvent;
        await Client.DisposeAsync().ConfigureAwait(false);
    }
}
