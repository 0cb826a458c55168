/*
 * Drives one embedded Chromium page through a shared engine. Public actions such as navigation,
 * clicks, typing and reads all go through CallAsync, which runs them via the engine, gets a
 * connection and creates the page with EnsurePageAsync if needed before sending the command. The
 * page renders into a frame file, and its pixels are copied to the view on the UI thread when the
 * connection reports a new frame. Resizes and pointer moves are coalesced: callers store only the
 * latest request under the updates lock, and a single loop drains it. The changingPage semaphore
 * serialises page creation, resizing and closing, and a stopped page accepts only navigation until
 * it is recreated.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Taldenix.Agent.Plugin;
using Taldenix.Chromium.Client;
using Taldenix.Chromium.Contracts;

namespace Taldenix.Agent.Plugins.Chromium;

internal sealed class ChromiumBrowser :
    IEmbeddedBrowserView, IChromiumPageScripts
{
    private readonly ChromiumEngine engine;
    private readonly string owner;
    private readonly IClipboardService clipboard;
    /// <summary>
    /// Held while a page is created, resized or closed, so those steps never interleave their
    /// changes to id, connection and frame.
    /// </summary>
    private readonly SemaphoreSlim changingPage = new(1, 1);
    /// <summary>
    /// Guards size, pendingResize, pendingMove and the resizing and moving flags, which both
    /// callers and the drain loops write.
    /// </summary>
    private readonly Lock updates = new();
    private ChromiumView? view;
    private ChromiumConnection? connection;
    private Guid? id;
    /// <summary>
    /// The file the page renders into; it is replaced or cleared only on the UI thread, through
    /// ReplaceFrame or ReleasedAsync.
    /// </summary>
    private FrameFile? frame;
    /// <summary>
    /// Passed by ref to TryRead so the buffer can be reused or replaced between frames.
    /// </summary>
    private byte[] pixels = [];
    /// <summary>
    /// Sequence number of the frame last shown; it is reset to 0 whenever the frame file changes.
    /// </summary>
    private long shownSequence;
    /// <summary>
    /// The latest requested size, kept even before a page exists so that EnsurePageAsync creates
    /// the page at that size.
    /// </summary>
    private (int Width, int Height, double Scale) size = (1024, 768, 1);
    /// <summary>
    /// The newest resize not yet sent; each Resize overwrites it, so only the last size queued
    /// during a send goes out.
    /// </summary>
    private (int Width, int Height, double Scale)? pendingResize;
    /// <summary>
    /// The newest pointer move not yet sent, overwritten by each MovePointer in the same way as
    /// pendingResize.
    /// </summary>
    private MouseBrowser? pendingMove;
    /// <summary>
    /// True while ResizeLoopAsync is draining; this keeps a second loop from starting.
    /// </summary>
    private bool resizing;
    /// <summary>
    /// True while MoveLoopAsync is draining; this keeps a second loop from starting.
    /// </summary>
    private bool moving;
    private bool disposed;
    /// <summary>
    /// Volatile because State, CallAsync and Resize read it without holding changingPage.
    /// </summary>
    private volatile EmbeddedBrowserState state;
    private Uri? address;

    internal ChromiumBrowser(ChromiumEngine engine, string owner, IClipboardService clipboard)
    {
        this.engine = engine;
        this.owner = owner;
        this.clipboard = clipboard;
    }

    public Uri? Address => address;

    public EmbeddedBrowserState State => state;

    /// <summary>
    /// Throws off the UI thread. The view is created on first access, which also copies any frame
    /// already rendered so the new view does not start blank.
    /// </summary>
    public Control View
    {
        get
        {
            Dispatcher.UIThread.VerifyAccess();
            if (view is null)
            {
                view = new ChromiumView(this, this, clipboard);
                CopyFrame();
            }
            return view;
        }
    }

    public event EventHandler? Changed;

    /// <summary>
    /// The only public action that passes navigation as true, so it is the only one that can
    /// recreate a stopped page.
    /// </summary>
    public Task NavigateAsync(Uri address, CancellationToken cancellationToken = default)
        => CallAsync(async client => await client.Client.SendAsync(
            new NavigateBrowser(id!.Value, address.AbsoluteUri), cancellationToken)
            .ConfigureAwait(false), true,
            cancellationToken);

    /// <summary>
    /// Sends two Click commands that differ only in the final flag. Both use the same scale, read
    /// once under the lock, so a concurrent Resize cannot give them different scales.
    /// </summary>
    public Task ClickAsync(double x, double y, CancellationToken cancellationToken = default)
        => CallAsync(async client =>
        {
            double scale;
            using (updates.EnterScope()) scale = size.Scale;
            await client.Client.SendAsync(
                ChromiumInput.Click(id!.Value, x, y, scale, false), cancellationToken)
                .ConfigureAwait(false);
            await client.Client.SendAsync(ChromiumInput.Click(id!.Value, x, y, scale, true),
                cancellationToken).ConfigureAwait(false);
        }, false, cancellationToken);

    public Task TypeAsync(string text, CancellationToken cancellationToken = default)
        => CallAsync(client => client.Client.SendAsync(
            new TextBrowser(id!.Value, text), cancellationToken), false, cancellationToken);

    public Task<string> EvaluateAsync(string script, CancellationToken cancellationToken)
        => CallAsync(client => client.Client.EvaluateAsync(id!.Value, script, cancellationToken),
            false, cancellationToken);

    /// <summary>
    /// Sends a wheel event at 0,0 with the delta negated; for example, a delta of 120 goes out as
    /// -120.
    /// </summary>
    public Task ScrollAsync(double delta, CancellationToken cancellationToken = default)
        => CallAsync(client => client.Client.SendAsync(new MouseBrowser(id!.Value, "wheel", 0, 0,
            "left", 1, 0, 0, -delta), cancellationToken), false, cancellationToken);

    /// <summary>
    /// Maps the key name to a code and sends a down event and then an up event with no modifiers.
    /// </summary>
    public Task KeyAsync(string key, CancellationToken cancellationToken = default)
        => CallAsync(async client =>
        {
            int code = ChromiumInput.KeyCode(key);
            await client.Client.SendAsync(
                new KeyBrowser(id!.Value, "down", code, 0, 0, 0), cancellationToken)
                .ConfigureAwait(false);
            await client.Client.SendAsync(
                new KeyBrowser(id!.Value, "up", code, 0, 0, 0), cancellationToken)
                .ConfigureAwait(false);
        }, false, cancellationToken);

    public Task<EmbeddedPage> ReadAsync(CancellationToken cancellationToken = default)
        => CallAsync(async client =>
        {
            // The script lists every visible element under body with its role, name and box. Boxes
            // are multiplied by devicePixelRatio, so an element at x 10 with a ratio of 2 reports
            // x 20.
            string json = await client.Client.EvaluateAsync(id!.Value, """
                JSON.stringify(Array.from(document.querySelectorAll('body *')).filter(e => {
                  const r=e.getBoundingClientRect(); const s=getComputedStyle(e);
                  return r.width>0 && r.height>0 && s.visibility!=='hidden' && s.display!=='none';
                }).map(e => {const r=e.getBoundingClientRect();return {
                  role:e.getAttribute('role')||e.tagName.toLowerCase(),
                  name:e.getAttribute('aria-label')||e.getAttribute('alt')||e.innerText||'',
                  x:r.x*devicePixelRatio,y:r.y*devicePixelRatio,
                  width:r.width*devicePixelRatio,height:r.height*devicePixelRatio
                }}))
                """, cancellationToken).ConfigureAwait(false);
            // JSON.stringify yields a string, so the evaluated result is a JSON string literal
            // that is unwrapped here; a JSON null becomes an InvalidDataException.
            string structure = JsonSerializer.Deserialize<string>(json) ??
                throw new InvalidDataException("The Chromium page returned no structure.");
            // The image is captured after the structure is read, and both go into one
            // EmbeddedPage.
            byte[] image = await client.Client.CaptureAsync(id!.Value, cancellationToken)
                .ConfigureAwait(false);
            return new EmbeddedPage(structure, image);
        }, false, cancellationToken);

    /// <summary>
    /// Adapts an action that has no result to the generic CallAsync by returning true.
    /// </summary>
    private Task<bool> CallAsync(Func<ChromiumConnection, Task> call, bool navigation,
        CancellationToken token)
        => CallAsync(async client =>
        {
            await call(client).ConfigureAwait(false);
            return true;
        }, navigation, token);

    /// <summary>
    /// Runs inside engine.CallAsync. It rejects calls after disposal, rejects non-navigation calls
    /// on a stopped page, then gets a connection, makes sure a page exists and runs the call. An
    /// InvalidOperationException raised while the connection is closed, or one carrying the stopped
    /// message, marks the page stopped and is rethrown as EmbeddedBrowserStoppedException.
    /// </summary>
    private Task<T> CallAsync<T>(Func<ChromiumConnection, Task<T>> call, bool navigation,
        CancellationToken token)
        => engine.CallAsync(async () =>
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (state == EmbeddedBrowserState.Stopped && !navigation)
                throw new EmbeddedBrowserStoppedException(
                    "The page stopped. Open an address to start a new page.");
            ChromiumConnection client = await engine.ConnectAsync(token).ConfigureAwait(false);
            try
            {
                await EnsurePageAsync(client, navigation, token).ConfigureAwait(false);
                return await call(client).ConfigureAwait(false);
            }
            catch (InvalidOperationException exception)
                when (client.IsClosed || exception.Message is
                    "The page stopped. Open an address to start a new page.")
            {
                Stop();
                throw new EmbeddedBrowserStoppedException(
                    "The page stopped. Open an address to start a new page.");
            }
        }, token);

    /// <summary>
    /// Returns at once when a running page already exists on this connection. Otherwise it moves
    /// the event handlers to the connection, creates a frame file and a page at the current size,
    /// swaps the frame in on the UI thread and marks the page running.
    /// </summary>
    private async Task EnsurePageAsync(ChromiumConnection client, bool navigation,
        CancellationToken token)
    {
        await changingPage.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (ReferenceEquals(connection, client) && id is not null &&
                state == EmbeddedBrowserState.Running)
                return;
            // Checked again here because the state can change while the connection and the
            // semaphore are awaited.
            if (state == EmbeddedBrowserState.Stopped && !navigation)
                throw new EmbeddedBrowserStoppedException(
                    "The page stopped. Open an address to start a new page.");
            // Unhooks the previous connection first, so its events and its closing no longer reach
            // this page.
            Detach();
            connection = client;
            client.EventReceived += OnEvent;
            client.Closed += OnClosed;
            (int Width, int Height, double Scale) current;
            using (updates.EnterScope()) current = size;
            var (width, height, scale) = current;
            Directory.CreateDirectory(engine.FramesDirectory);
            // Each frame file gets a new GUID name, so it never collides with the file it
            // replaces, which ReplaceFrame then deletes.
            FrameFile created = FrameFile.Create(Path.Combine(engine.FramesDirectory,
                Guid.NewGuid() + ".frame"), width, height, scale);
            try
            {
                id = await client.Client.CreateAsync(
                    new CreateBrowser(owner, width, height, scale, created.Path), token)
                    .ConfigureAwait(false);
                // The swap runs on the UI thread because CopyFrame reads view, frame and pixels
                // there.
                await Dispatcher.UIThread.InvokeAsync(() => ReplaceFrame(created));
                state = EmbeddedBrowserState.Running;
                // A size saved while the page was being created is applied now that it has an id.
                (int Width, int Height, double Scale) latest;
                using (updates.EnterScope()) latest = size;
                // Resize only queues work once id is set and the state is not Stopped, which is
                // why this check comes after both are set.
                if (latest != (width, height, scale))
                    Resize(latest.Width, latest.Height, latest.Scale);
                Changed?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Disposes the frame file the new page would have used, then rethrows.
                created.Dispose();
                throw;
            }
        }
        finally
        {
            // Reached only after WaitAsync succeeds, so a cancelled wait never releases a slot it
            // did not take.
            changingPage.Release();
        }
    }

    /// <summary>
    /// Only the current connection can stop the page; a Closed event whose sender is some other
    /// connection is ignored.
    /// </summary>
    private void OnClosed(object? sender, EventArgs args)
    {
        if (ReferenceEquals(sender, connection))
            Stop();
    }

    /// <summary>
    /// Events for other page ids are dropped. Cursor and frame changes are posted to the UI thread,
    /// and each posted action rechecks disposed before it touches the view.
    /// </summary>
    private void OnEvent(object? sender, ChromiumEvent value)
    {
        if (value.BrowserId != id) return;
        switch (value)
        {
            case BrowserStopped:
                Stop();
                return;
            case BrowserAddress address:
                this.address = Uri.TryCreate(address.Address, UriKind.Absolute,
                    out Uri? parsed) ? parsed : null;
                Changed?.Invoke(this, EventArgs.Empty);
                return;
            case BrowserCursor cursor:
                Dispatcher.UIThread.Post(() =>
                {
                    if (!disposed) view?.ChangeCursor(cursor.Cursor);
                });
                return;
            case BrowserFrame rendered:
                Dispatcher.UIThread.Post(() =>
                {
                    // A frame event that names a file other than the current one, for example a
                    // file already replaced by a resize, is ignored.
                    if (!disposed && frame?.Path == rendered.FrameFile)
                        CopyFrame();
                });
                return;
        }
    }

    /// <summary>
    /// Only marks the page stopped and notifies listeners; connection, id and frame stay until
    /// ReleasedAsync runs or a navigation replaces them.
    /// </summary>
    private void Stop()
    {
        state = EmbeddedBrowserState.Stopped;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows the frame only when TryRead succeeds and the sequence differs from the last one shown,
    /// so repeated events for the same frame skip the view update.
    /// </summary>
    private void CopyFrame()
    {
        if (view is null || frame is null) return;
        if (frame.TryRead(ref pixels, out int width, out int height, out long sequence) &&
            sequence != shownSequence)
        {
            view.ShowFrame(pixels, width, height);
            shownSequence = sequence;
        }
    }

    /// <summary>
    /// Resetting shownSequence means the first read from the new file counts as new unless its
    /// sequence is also 0. The old file is disposed and deleted only after the new one is in place.
    /// </summary>
    private void ReplaceFrame(FrameFile target)
    {
        FrameFile? previous = frame;
        frame = target;
        shownSequence = 0;
        CopyFrame();
        if (previous is not null)
        {
            previous.Dispose();
            File.Delete(previous.Path);
        }
    }

    /// <summary>
    /// Clamps width and height to at least 1, so 0 by 500 becomes 1 by 500. Before a page exists,
    /// or after it stops, the size is only stored. Otherwise it is queued, and a drain loop starts
    /// only if none is running.
    /// </summary>
    internal void Resize(int width, int height, double scale)
    {
        using (updates.EnterScope())
        {
            size = (Math.Max(1, width), Math.Max(1, height), scale);
            if (id is null || state == EmbeddedBrowserState.Stopped || disposed) return;
            pendingResize = size;
            if (resizing) return;
            resizing = true;
        }
        _ = ResizeLoopAsync();
    }

    /// <summary>
    /// Each pass takes the newest pending size and clears it, then stops when none is left; sizes
    /// overwritten while a send is in flight are never sent.
    /// </summary>
    private async Task ResizeLoopAsync()
    {
        try
        {
            while (true)
            {
                (int Width, int Height, double Scale) next;
                using (updates.EnterScope())
                {
                    if (pendingResize is not { } request)
                    {
                        resizing = false;
                        break;
                    }
                    next = request;
                    pendingResize = null;
                }
                await engine.CallAsync(async () =>
                {
                    await changingPage.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Rechecked under changingPage because the page may have stopped, closed
                        // or been released since the size was queued.
                        if (disposed || state == EmbeddedBrowserState.Stopped || id is null ||
                            connection is null)
                            return;
                        long capacity = frame?.Capacity ?? 0;
                        FrameFile? replacement = null;
                        try
                        {
                            // A new frame file is created only when the current one is too small;
                            // a shrink, or a frame-less page with zero capacity, is handled by
                            // this check, and a shrink sends a null path and keeps the existing
                            // file.
                            if (FrameFile.RequiredBytes(next.Width, next.Height, next.Scale) >
                                capacity)
                                replacement = FrameFile.Create(Path.Combine(
                                    engine.FramesDirectory, Guid.NewGuid() + ".frame"),
                                    next.Width, next.Height, next.Scale);
                            await connection.Client.SendAsync(
                                new ResizeBrowser(id.Value, next.Width, next.Height, next.Scale,
                                    replacement?.Path)).ConfigureAwait(false);
                            if (replacement is not null)
                            {
                                FrameFile target = replacement;
                                await Dispatcher.UIThread.InvokeAsync(() => ReplaceFrame(target));
                                // Cleared after the swap so the finally does not dispose the file
                                // that is now in use; if the send or the swap throws, the
                                // replacement is disposed there.
                                replacement = null;
                            }
                        }
                        finally
                        {
                            replacement?.Dispose();
                        }
                    }
                    finally
                    {
                        changingPage.Release();
                    }
                }, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Clearing the flag lets the next Resize start a new loop; the size that failed is not
            // retried.
            using (updates.EnterScope()) resizing = false;
            Trace.TraceError("The Chromium page could not resize. {0}", exception);
        }
    }

    /// <summary>
    /// Follows the same coalescing pattern as Resize. The Guid.Empty id used before a page exists
    /// is overwritten by SendInputAsync with the current page id.
    /// </summary>
    internal void MovePointer(double x, double y, int modifiers)
    {
        using (updates.EnterScope())
        {
            pendingMove = new MouseBrowser(id ?? Guid.Empty, "move", x, y, "left", 1,
                modifiers, 0, 0);
            if (moving) return;
            moving = true;
        }
        _ = MoveLoopAsync();
    }

    /// <summary>
    /// Sends moves one at a time and always sends the newest pending one; an exception ends the
    /// loop, and the next MovePointer starts a new one.
    /// </summary>
    private async Task MoveLoopAsync()
    {
        try
        {
            while (true)
            {
                MouseBrowser request;
                using (updates.EnterScope())
                {
                    if (pendingMove is not { } value)
                    {
                        moving = false;
                        break;
                    }
                    request = value;
                    pendingMove = null;
                }
                await SendInputAsync(request).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            using (updates.EnterScope()) moving = false;
            Trace.TraceError("The Chromium page could not move its pointer. {0}", exception);
        }
    }

    /// <summary>
    /// The switch runs inside the call after EnsurePageAsync, so id is set when it is stamped onto
    /// the four supported command kinds; any other kind throws ArgumentException. No cancellation
    /// token is used.
    /// </summary>
    internal Task SendInputAsync(BrowserCommand command)
        => CallAsync(client => client.Client.SendAsync(command switch
        {
            MouseBrowser value => value with { BrowserId = id!.Value },
            KeyBrowser value => value with { BrowserId = id!.Value },
            TextBrowser value => value with { BrowserId = id!.Value },
            FocusBrowser value => value with { BrowserId = id!.Value },
            _ => throw new ArgumentException("The input command is not supported.", nameof(command))
        }), false, CancellationToken.None);

    /// <summary>
    /// Removes only the event handlers; callers are responsible for overwriting or clearing the
    /// connection field.
    /// </summary>
    private void Detach()
    {
        if (connection is null) return;
        connection.Closed -= OnClosed;
        connection.EventReceived -= OnEvent;
    }

    /// <summary>
    /// Forgets the connection and page id, then disposes and deletes the frame file on the UI
    /// thread. Finally it marks the page stopped, so only a navigation can create a new page.
    /// </summary>
    internal async Task ReleasedAsync()
    {
        Detach();
        connection = null;
        id = null;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (frame is null) return;
            frame.Dispose();
            File.Delete(frame.Path);
            frame = null;
        });
        Stop();
    }

    /// <summary>
    /// Held under changingPage so it cannot overlap page creation or a resize. CloseBrowser is sent
    /// only when send is true, the connection is open and a page id exists, and the local state is
    /// released even if that send throws.
    /// </summary>
    internal async Task CloseLocallyAsync(bool send)
    {
        await changingPage.WaitAsync().ConfigureAwait(false);
        try
        {
            if (send && connection is { IsClosed: false } client && id is { } browserId)
                await client.Client.SendAsync(new CloseBrowser(browserId)).ConfigureAwait(false);
        }
        finally
        {
            await ReleasedAsync().ConfigureAwait(false);
            changingPage.Release();
        }
    }

    /// <summary>
    /// A second call returns at once. Because disposed is set before the engine close, calls that
    /// start afterwards throw ObjectDisposedException. The view is disposed on the UI thread, and
    /// the semaphore is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            await engine.CloseAsync(this).ConfigureAwait(false);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => view?.Dispose());
            changingPage.Dispose();
        }
    }
}
