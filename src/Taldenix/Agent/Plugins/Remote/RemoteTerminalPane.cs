/*
 * Shows one remote shell at a time in a terminal view and keeps it attached through the relay
 * control. StartAsync lists the project's shells, fills the selector and attaches to the last one
 * still running. Opening, switching to or closing a shell first calls LeaveAsync, which flushes
 * pending input, drops the attachment and the view and zeroes the output counters. Typed bytes
 * collect in a buffer that a timer flushes as one event. Relay events are posted to the UI thread,
 * filtered to the current shell, written to the view and counted for acknowledgement.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Terminal;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

// A Harness's shells, over the relay connection: input is sent in short batches, resizes are reported,
// and output is acknowledged every 64 KiB or after a pause.
internal sealed class RemoteTerminalPane : UserControl, IAsyncDisposable
{
    /// <summary>
    /// The number of unacknowledged output bytes that forces an immediate ack; for example, after
    /// 70,000 bytes with 0 acknowledged, Acknowledge sends 70,000 without waiting for the timer.
    /// </summary>
    private const int AckEvery = 64 * 1024;
    /// <summary>
    /// Bytes typed within 30 ms of the first unsent keystroke go out together in one terminal.input
    /// event.
    /// </summary>
    private static readonly TimeSpan InputBatch = TimeSpan.FromMilliseconds(30);
    /// <summary>
    /// The quiet time after the latest output chunk before the remaining count is acknowledged;
    /// each chunk restarts it.
    /// </summary>
    private static readonly TimeSpan AckAfter = TimeSpan.FromMilliseconds(250);

    private readonly RemoteControl control;
    private readonly IPluginUi ui;
    private readonly Guid projectId;
    /// <summary>
    /// screen holds the current TerminalView or nothing, and shellChoice holds the selector that
    /// ShowShells rebuilds.
    /// </summary>
    private readonly ContentControl screen = new() { MinHeight = 360 }, shellChoice = new();
    private readonly TextBlock message = Forms.Text(string.Empty, "muted");
    private readonly DispatcherTimer inputTimer = new() { Interval = InputBatch };
    private readonly DispatcherTimer ackTimer = new() { Interval = AckAfter };
    /// <summary>
    /// Holds bytes typed since the last flush; FlushInput copies and empties it.
    /// </summary>
    private readonly MemoryStream input = new();
    private TerminalView? view;
    /// <summary>
    /// This is non-null while the pane holds an attachment from control.KeepAsync, and LeaveAsync
    /// takes it out and disposes it.
    /// </summary>
    private IAsyncDisposable? attachment;
    private Guid? shell;
    /// <summary>
    /// received is the total output bytes for the current shell since the last reset, and
    /// acknowledged is the total last reported with terminal.ack.
    /// </summary>
    private long received, acknowledged;
    /// <summary>
    /// exited stops acks after the shell's exit event, and disposed makes already-posted event
    /// handlers do nothing.
    /// </summary>
    private bool exited, disposed;

    public RemoteTerminalPane(RemoteControl control, IPluginUi ui, Guid projectId)
    {
        this.control = control;
        this.ui = ui;
        this.projectId = projectId;
        message.IsVisible = false;
        // DispatcherTimer ticks run on the UI thread, the same thread that handles output, so the
        // buffer and counters are not touched concurrently.
        inputTimer.Tick += (_, _) => FlushInput();
        ackTimer.Tick += (_, _) => Acknowledge();

        var commands = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        commands.Children.Add(Forms.Button("New shell", "secondary", OpenAsync, ButtonSize.Small));
        commands.Children.Add(Forms.Button("Close shell", "ghost", CloseShellAsync, ButtonSize.Small));
        var top = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(commands, Dock.Right);
        top.Children.Add(commands);
        top.Children.Add(shellChoice);

        var layout = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(message, Dock.Bottom);
        layout.Children.Add(top);
        layout.Children.Add(message);
        layout.Children.Add(screen);
        Content = layout;
        // This stays subscribed until DisposeAsync, so every relay event reaches OnEvent.
        control.EventReceived += OnEvent;
    }

    public async Task StartAsync()
    {
        // On a relay failure TryAsync shows the message and returns null, leaving the pane without
        // a shell.
        var listed = await TryAsync(() => control.RequestAsync<RemoteTerminals>(
            "terminals.list", new RemoteTerminalsList(projectId), "terminals", CancellationToken.None));
        if (listed is null)
            return;
        ShowShells(listed.Shells);
        // The last shell in list order that has no exit code is chosen; exited shells are only
        // offered in the selector.
        var running = listed.Shells.LastOrDefault(item => item.ExitCode is null);
        if (running is not null)
            await AttachAsync(running.Id).ConfigureAwait(true);
        else if (listed.Shells.Count == 0)
            Say("This project has no shell. Choose New shell to start one.");
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose is a no-op, so the unsubscribe and LeaveAsync run once.
        if (disposed)
            return;
        disposed = true;
        control.EventReceived -= OnEvent;
        await LeaveAsync().ConfigureAwait(true);
    }

    private void ShowShells(IReadOnlyList<RemoteTerminalShell> shells)
    {
        shellChoice.Content = Forms.Select(shells.Select(item =>
        {
            // Exited shells get a suffix with their code, so an entry reads like "Title · 14:05 ·
            // exited 1".
            var end = item.ExitCode is { } code
                ? string.Create(CultureInfo.CurrentCulture, $" · exited {code}") : string.Empty;
            return (item.Id.ToString(), item.Title + " · " + item.Started.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) + end);
        }).ToList(), shell?.ToString(), chosen =>
        {
            // Selector values are Guid strings, and anything that does not parse is ignored.
            if (!Guid.TryParse(chosen, out var id))
                return;
            // This is not awaited; AttachAsync returns early when that shell is already attached.
            _ = AttachAsync(id);
        }, "Shell");
    }

    private async Task OpenAsync()
    {
        // Leaving first disposes the old view and clears shell, so the new view's size is the one
        // sent with terminal.open.
        await LeaveAsync().ConfigureAwait(true);
        var created = NewView();
        var size = created.Size;
        var opened = await TryAsync(() => control.RequestAsync<RemoteTerminalOpened>(
            "terminal.open", new RemoteTerminalOpen(projectId, size.Columns, size.Rows), "terminal", CancellationToken.None));
        if (opened is null)
            return;
        shell = opened.Shell.Id;
        // attachNow false makes the first run of the keep callback only arm it without sending
        // terminal.attach for the shell just opened; every later run sends it.
        await KeepAsync(opened.Shell.Id, attachNow: false).ConfigureAwait(true);
        // Listing again puts the new shell in the selector, where it is preselected because shell
        // is already set.
        var listed = await TryAsync(() => control.RequestAsync<RemoteTerminals>(
            "terminals.list", new RemoteTerminalsList(projectId), "terminals", CancellationToken.None));
        if (listed is not null)
            ShowShells(listed.Shells);
    }

    private async Task AttachAsync(Guid shellId)
    {
        // Choosing the shell that is already attached keeps the current screen instead of clearing
        // it.
        if (shell == shellId && attachment is not null)
            return;
        await LeaveAsync().ConfigureAwait(true);
        NewView();
        shell = shellId;
        await KeepAsync(shellId, attachNow: true).ConfigureAwait(true);
    }

    private async Task KeepAsync(Guid shellId, bool attachNow)
    {
        // send is captured by the callback, so its value persists across runs of that callback.
        var send = attachNow;
        try
        {
            attachment = await control.KeepAsync(async token =>
            {
                if (!send)
                {
                    send = true;
                    return;
                }
                // The screen's grid is the UI thread's to read.
                var size = Dispatcher.UIThread.CheckAccess() ? Size()
                    : await Dispatcher.UIThread.InvokeAsync(Size);
                // Counters are zeroed on the UI thread before each attach, so acks count from this
                // attach and not from an earlier one.
                await Dispatcher.UIThread.InvokeAsync(ResetCounts);
                (await control.SendRequestAsync("terminal.attach",
                    new RemoteTerminalAttach(shellId, size.Columns, size.Rows), token).ConfigureAwait(false))
                    .Expect("ok");
            }, () => control.SendRequestAsync("terminal.detach", new RemoteTerminalRef(shellId), CancellationToken.None),
                CancellationToken.None).ConfigureAwait(true);
            // Once the attachment is held, an earlier error line is cleared.
            Say(null);
        }
        catch (Exception failure) when (failure is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            // A RemoteErrorException's Shown text is preferred over its Message; exceptions of
            // other types propagate.
            Say((failure as RemoteErrorException)?.Shown ?? failure.Message);
        }
    }

    /// <summary>
    /// Without a view the default is 80 columns by 24 rows.
    /// </summary>
    private TerminalSize Size() => view?.Size ?? new TerminalSize(80, 24);

    private void ResetCounts()
    {
        received = acknowledged = 0;
        exited = false;
    }

    private async Task LeaveAsync()
    {
        // Flushing while shell is still set sends the typed bytes; once shell is cleared below,
        // FlushInput would send nothing.
        FlushInput();
        inputTimer.Stop();
        ackTimer.Stop();
        // The attachment is swapped to null before its disposal is awaited, so a LeaveAsync that
        // starts during the await finds nothing to dispose.
        if (Interlocked.Exchange(ref attachment, null) is { } fromServer)
            await fromServer.DisposeAsync().ConfigureAwait(true);
        shell = null;
        view?.Dispose();
        view = null;
        screen.Content = null;
        ResetCounts();
    }

    private async Task CloseShellAsync()
    {
        if (shell is not { } shellId)
            return;
        if (!await ui.ConfirmAsync(new ConfirmationRequest("Close shell",
            "End this shell on that Harness?", "Close", Destructive: true)).ConfigureAwait(true))
            return;
        // Another command may have ended it while the confirmation was open.
        if (shell != shellId)
            return;
        // Leaving before terminal.close stops input, acks and output for that shell on this pane.
        await LeaveAsync().ConfigureAwait(true);
        await TryAsync(() => control.RequestAsync<RemoteEmpty>("terminal.close",
            new RemoteTerminalRef(shellId), "ok", CancellationToken.None));
        // StartAsync relists the shells and attaches to another running one if there is one.
        await StartAsync().ConfigureAwait(true);
    }

    private TerminalView NewView()
    {
        // This is also reached from OnEvent on a resync without LeaveAsync, so shell and the
        // counters are kept.
        view?.Dispose();
        var fresh = new TerminalView();
        fresh.InputReceived += (_, bytes) =>
        {
            // The timer starts only when idle, so a batch flushes 30 ms after its first keystroke,
            // not its last.
            input.Write(bytes.Span);
            if (!inputTimer.IsEnabled)
                inputTimer.Start();
        };
        fresh.ScreenSizeChanged += (_, size) =>
        {
            // Resizes before a shell is set are not sent; the next attach or open sends the view's
            // size at that time.
            if (shell is { } current)
                _ = SendAsync("terminal.resize", new RemoteTerminalResize(current, size.Columns, size.Rows));
        };
        view = fresh;
        screen.Content = fresh;
        return fresh;
    }

    private void OnEvent(RemoteMessage message)
    {
        // Events of any other type are dropped before the UI-thread hop.
        if (message.Type is not ("terminal.output" or "terminal.exit"))
            return;
        Dispatcher.UIThread.Post(() =>
        {
            // Posted work can run after DisposeAsync, and this check makes it do nothing then.
            if (disposed)
                return;
            if (message.Type == "terminal.output")
            {
                var output = message.Read<RemoteTerminalOutput>();
                // Output for a shell other than the current one, such as one just left, is
                // dropped.
                if (output.ShellId != shell)
                    return;
                // Every chunk is counted before it is written, including resync data.
                received += output.Data.Length;
                // A resync replaces the screen rather than writing onto the stale one.
                var destination = output.Resync || view is null ? NewView() : view;
                destination.Write(output.Data);
                if (received - acknowledged >= AckEvery)
                    Acknowledge();
                // Stopping and starting again delays the timed ack until 250 ms after the latest
                // chunk.
                ackTimer.Stop();
                ackTimer.Start();
            }
            else
            {
                var ended = message.Read<RemoteTerminalExit>();
                if (ended.ShellId != shell)
                    return;
                // Setting exited makes Acknowledge send nothing more for this shell.
                exited = true;
                ackTimer.Stop();
                Say(string.Create(CultureInfo.CurrentCulture, $"The shell exited with code {ended.ExitCode}."));
            }
        });
    }

    private void Acknowledge()
    {
        ackTimer.Stop();
        // Nothing is sent when there is no shell, the shell has exited or no new bytes arrived;
        // the value sent is the running total, not the difference.
        if (shell is not { } id || exited || received <= acknowledged)
            return;
        acknowledged = received;
        _ = SendAsync("terminal.ack", new RemoteTerminalAck(id, received));
    }

    private void FlushInput()
    {
        inputTimer.Stop();
        // Nothing is sent when the buffer is empty or no shell is set.
        if (input.Length == 0 || shell is not { } id)
            return;
        // ToArray copies the buffer before SetLength(0) empties it, so the event keeps its own
        // bytes.
        var batch = input.ToArray();
        input.SetLength(0);
        _ = SendAsync("terminal.input", new RemoteTerminalInput(id, batch));
    }

    // A send that fails is reported and otherwise ignored.
    private async Task SendAsync(string type, object body)
    {
        try
        {
            await control.SendEventAsync(type, body, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception failure) when (failure is RemoteUnavailableException or TimeoutException or RelayFrameTooLargeException)
        {
            Say(failure.Message);
        }
    }

    private async Task<T?> TryAsync<T>(Func<Task<T>> request) where T : class
    {
        try
        {
            var value = await request().ConfigureAwait(true);
            Say(null);
            return value;
        }
        catch (Exception failure) when (failure is RemoteErrorException or RemoteUnavailableException
            or TimeoutException or RelayFrameTooLargeException)
        {
            // The error text is shown, and the null result tells the caller to stop.
            Say((failure as RemoteErrorException)?.Shown ?? failure.Message);
            return null;
        }
    }

    private void Say(string? text)
    {
        message.Text = text ?? string.Empty;
        // null hides the line, and any string, even an empty one, shows it.
        message.IsVisible = text is not null;
    }
}
