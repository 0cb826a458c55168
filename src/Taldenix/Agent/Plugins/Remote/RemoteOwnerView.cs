/*
 * Base for a control that shows one object from a Harness through RemoteControl. It loads the
 * object once on first show, and WatchAsync asks the Harness to watch it, so that a named change
 * event triggers a reload. Events from Control.EventReceived are posted to the UI thread and
 * dropped once the view is disposed. Known remote failures appear in a status line above Body
 * instead of escaping as exceptions.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>A view of one object on a Harness, loaded the first time it is shown and watched for changes
/// while it is open.</summary>
internal abstract class RemoteOwnerView : UserControl, IAsyncDisposable
{
    private readonly TextBlock message = PanelParts.Status(string.Empty, false);
    private IAsyncDisposable? watch;
    private string? changedEvent;
    /// <summary>
    /// listening keeps the handler subscribed once however often WatchAsync runs. loaded makes
    /// ShowAsync start only once. disposed stops late watches and events.
    /// </summary>
    private bool listening, loaded, disposed;

    protected StackPanel Body { get; } = Forms.Stack(0);

    protected RemoteOwnerView(RemoteServices services, IPluginUi ui)
    {
        Services = services;
        Ui = ui;
        message.IsVisible = false;
        Content = Forms.Stack(0, message, Body);
    }

    protected RemoteServices Services { get; }
    protected RemoteControl Control => Services.Control;
    protected IPluginUi Ui { get; }

    protected abstract Task LoadAsync();

    public Task ShowAsync()
    {
        if (loaded) return Task.CompletedTask;
        loaded = true;
        return StartAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Released first, so a load still on its way cannot put a watch back the dispose just took down
        disposed = true;
        Control.EventReceived -= OnEvent;
        await EndWatchAsync().ConfigureAwait(false);
    }

    protected async Task EndWatchAsync()
    {
        // Exchange lets concurrent callers dispose one watch at most once.
        var ended = Interlocked.Exchange(ref watch, null);
        if (ended is not null) await ended.DisposeAsync().ConfigureAwait(false);
    }

    protected virtual Task StartAsync() => LoadAsync();

    protected async Task WatchAsync(string watchType, object body, string unwatchType, object unwatchBody, string changed)
    {
        changedEvent = changed;
        if (!listening) { listening = true; Control.EventReceived += OnEvent; }
        try
        {
            // The start call throws unless the Harness answers ok; the unwatch request is passed
            // alongside it.
            var started = await Control.KeepAsync(async token => (await Control.SendRequestAsync(watchType, body, token).ConfigureAwait(false)).Expect("ok"),
                () => Control.SendRequestAsync(unwatchType, unwatchBody, CancellationToken.None), CancellationToken.None).ConfigureAwait(true);
            // The view was disposed while the watch was starting: take it down again
            if (disposed) { await started.DisposeAsync().ConfigureAwait(true); return; }
            watch = started;
        }
        catch (Exception exception) when (exception is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        { Say(exception is RemoteErrorException error ? error.Shown : exception.Message); }
    }

    protected virtual void OnOwnerEvent(RemoteMessage message)
    {
        // Only the event named in the latest WatchAsync reloads, and the reload is started without
        // being awaited.
        if (message.Type == changedEvent) LoadAsync();
    }

    protected async Task<T?> RequestAsync<T>(string type, object body, string expected) where T : class
    {
        // A null result means the failure is already on screen; success clears any earlier
        // message.
        try { var result = await Control.RequestAsync<T>(type, body, expected, CancellationToken.None).ConfigureAwait(true); Say(null); return result; }
        catch (Exception exception) when (exception is RemoteErrorException or RemoteUnavailableException or TimeoutException or RelayFrameTooLargeException)
        { Say(exception is RemoteErrorException error ? error.Shown : exception.Message); return null; }
    }

    /// <summary>Sends a change and reloads on success.</summary>
    protected async Task<bool> ChangeAsync(string type, object body)
    {
        // The result is non-null only on an ok answer, so a failed change neither reloads nor
        // throws.
        var done = await RequestAsync<RemoteEmpty>(type, body, "ok").ConfigureAwait(true) is not null;
        if (done) await LoadAsync().ConfigureAwait(true);
        return done;
    }

    /// <summary>
    /// Posted, so it works from any thread; null hides the line.
    /// </summary>
    protected void Say(string? text)
        => Dispatcher.UIThread.Post(() => { message.Text = text ?? string.Empty; message.IsVisible = text is not null; });

    private void OnEvent(RemoteMessage message)
        => Dispatcher.UIThread.Post(() => { if (!this.disposed) OnOwnerEvent(message); });
}
