/*
 * Hosts one windowless Chromium browser for a service. It creates a request context, then creates
 * the browser once that context reports it is ready. It forwards navigation, input and DevTools
 * calls, and writes each rendered image into a shared frame file whose path and sequence it
 * publishes as an event. Nested handler classes send CEF callbacks for paint, load state, address,
 * cursor, process termination and close back into the page's private members, which share the
 * navigation, pending-read and pixel state. Create must finish before the other calls, and after
 * Close or a stop every call guarded by RequirePage throws.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Taldenix.Chromium.Contracts;
using Xilium.CefGlue;

namespace Taldenix.Chromium.Service;

internal sealed class ServicePage : IDisposable
{
    /// <summary>
    /// Tags every published event and is passed to removed once the browser has closed.
    /// </summary>
    internal Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Receives an event name and payload for address, cursor, frame and stopped events.
    /// </summary>
    private readonly Action<string, ChromiumEvent> publish;
    private readonly Action<Guid> removed;
    /// <summary>
    /// Used as the request context's cache path, with session cookies persisted there.
    /// </summary>
    private readonly string cache;
    private readonly PageClient client;
    /// <summary>
    /// Pending DevTools calls keyed by message id; an entry leaves on its result, on refusal, or in
    /// FailPending.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<byte[]>> reads = [];
    /// <summary>
    /// Completed by BeforeClose; RunContinuationsAsynchronously keeps awaiting code from running
    /// inline on the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Receives every composed image; Resize may swap it for a newly opened file.
    /// </summary>
    private FrameFile frame;
    private CefBrowser? browser;
    private CefBrowserHost? host;
    private CefRequestContext? context;
    private CefRegistration? observer;
    /// <summary>
    /// Pre-incremented in DevTools, so the first message id is 1.
    /// </summary>
    private int nextRead;
    /// <summary>
    /// Set once by Close and never cleared; it gates RequirePage, Stopped and Paint.
    /// </summary>
    private bool closing;
    private TaskCompletionSource? navigation;
    private string? navigationAddress;
    /// <summary>
    /// True while a requested address waits for an earlier load to stop before LoadUrl is issued.
    /// </summary>
    private bool waiting;
    /// <summary>
    /// Ensures StopLoad is sent at most once while a navigation waits, however many Navigate calls
    /// arrive.
    /// </summary>
    private bool stoppedLoad;
    /// <summary>
    /// Pending Create task, taken by ContextInitialized or faulted by Dispose.
    /// </summary>
    private TaskCompletionSource? creating;
    /// <summary>
    /// Copy of the last view paint, 4 bytes per pixel, sized viewWidth × viewHeight.
    /// </summary>
    private byte[] viewPixels = [];
    private int viewWidth, viewHeight;
    private byte[] popupPixels = [];
    private int popupWidth, popupHeight;
    /// <summary>
    /// Popup bounds from OnPopupSize in view coordinates; PublishPaint multiplies them by Scale.
    /// </summary>
    private CefRectangle popupRect;
    private bool popupVisible;
    /// <summary>
    /// Scratch buffer reused for view plus popup, so compositing never alters viewPixels.
    /// </summary>
    private byte[] composed = [];

    internal ServicePage(CreateBrowser request, string cache, Action<string, ChromiumEvent> publish, Action<Guid> removed)
    {
        this.cache = cache;
        this.publish = publish;
        this.removed = removed;
        Width = request.Width;
        Height = request.Height;
        Scale = request.Scale;
        // The frame file is opened before the client exists, so paints always have a target.
        frame = FrameFile.Open(request.FrameFile);
        client = new PageClient(this);
    }

    internal int Width { get; private set; }

    internal int Height { get; private set; }

    internal double Scale { get; private set; }

    internal Task Closed => closed.Task;

    /// <summary>
    /// Only starts context creation; the task completes when ContextInitialized has created the
    /// browser, and faults if that creation throws or Dispose runs first.
    /// </summary>
    internal Task Create()
    {
        creating = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var result = creating.Task;
        context = CefRequestContext.CreateContext(new()
        {
            CachePath = cache,
            PersistSessionCookies = true
        }, new PageContext(this));
        return result;
    }

    private void ContextInitialized()
    {
        // Ignores the callback when no Create is pending or the context is already disposed.
        if (creating is null || context is null) return;
        var started = creating;
        // Cleared before creating the browser, so a later Dispose cannot fault a task that already
        // finished.
        creating = null;
        try
        {
            var window = CefWindowInfo.Create();
            // Windowless mode makes CEF deliver pixels through PageRender.OnPaint rather than
            // drawing to a window.
            window.SetAsWindowless(IntPtr.Zero, false);
            browser = CefBrowserHost.CreateBrowserSync(window, client, new()
            {
                WindowlessFrameRate = 30
            }, "about:blank", null, context)!;
            host = browser.GetHost();
            // The registration is kept so Dispose can end DevTools result delivery.
            observer = host.AddDevToolsMessageObserver(new PageDevTools(this));
            started.TrySetResult();
        }
        catch (Exception error)
        {
            started.TrySetException(error);
        }
    }

    /// <summary>
    /// Accepts only absolute http or https addresses and faults any earlier pending navigation. If
    /// a load is running, StopLoad is sent once and LoadUrl is deferred until LoadingChanged
    /// reports the end. Example: Navigate(A) during a load, then Navigate(B) before it stops: A's
    /// task faults, no second StopLoad is sent, and B is loaded when loading ends.
    /// </summary>
    internal Task Navigate(string address)
    {
        RequirePage();
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("The address must be an absolute http or https address.");
        navigation?.TrySetException(new InvalidOperationException("A later navigation replaced this one."));
        var result = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        navigation = result;
        navigationAddress = uri.AbsoluteUri;
        waiting = true;
        if (browser!.IsLoading)
        {
            if (!stoppedLoad)
            {
                stoppedLoad = true;
                browser.StopLoad();
            }
        }
        else
        {
            StartNavigation();
        }
        return result.Task;
    }

    /// <summary>
    /// Clears waiting first, so the next end of loading finishes this navigation instead of
    /// starting it again.
    /// </summary>
    private void StartNavigation()
    {
        if (navigation is null) return;
        waiting = false;
        stoppedLoad = false;
        using var main = browser!.GetMainFrame();
        main.LoadUrl(navigationAddress!);
    }

    /// <summary>
    /// Only the end of loading matters: it either issues the deferred load or settles the current
    /// navigation.
    /// </summary>
    private void LoadingChanged(bool loading)
    {
        if (loading) return;
        stoppedLoad = false;
        if (waiting)
            StartNavigation();
        else
            FinishNavigation();
    }

    private void FinishNavigation(Exception? error = null)
    {
        // While waiting, the end or error of the load being stopped must not settle the newer
        // navigation.
        if (navigation is null || waiting) return;
        var result = navigation;
        // Cleared before completing, so a later OnLoadEnd or LoadingChanged for the same load is a
        // no-op.
        navigation = null;
        navigationAddress = null;
        if (error is null)
            result.TrySetResult();
        else
            result.TrySetException(error);
    }

    private void AddressChanged(CefFrame frame, string url)
    {
        // Subframe address changes are not published.
        if (!frame.IsMain) return;
        publish("chromium.address", new BrowserAddress(Id, url));
    }

    internal void Resize(ResizeBrowser request)
    {
        RequirePage();
        if (request.FrameFile is { } path)
        {
            // The new file is opened before the old one is disposed, so a failed Open leaves the
            // current frame in use.
            var next = FrameFile.Open(path);
            var previous = frame;
            frame = next;
            previous.Dispose();
        }
        Width = request.Width;
        Height = request.Height;
        Scale = request.Scale;
        // NotifyScreenInfoChanged makes CEF read the new Scale through GetScreenInfo, and
        // WasResized makes it read Width and Height through GetViewRect.
        host!.NotifyScreenInfoChanged();
        host.WasResized();
    }

    internal void Mouse(MouseBrowser request)
    {
        RequirePage();
        var modifiers = (CefEventFlags)(uint)request.Modifiers;
        // Math.Round rounds halves to even, so X 10.5 becomes 10 and 11.5 becomes 12.
        var position = new CefMouseEvent((int)Math.Round(request.X), (int)Math.Round(request.Y), modifiers);
        switch (request.Kind)
        {
            case "move":
                host!.SendMouseMoveEvent(position, false);
                return;
            case "leave":
                // A leave is a move event with its mouse-leave flag set.
                host!.SendMouseMoveEvent(position, true);
                return;
            case "wheel":
                host!.SendMouseWheelEvent(position, (int)Math.Round(request.DeltaX), (int)Math.Round(request.DeltaY));
                return;
            case "down" or "up":
                // Any button name other than middle or right is sent as the left button.
                var button = request.Button switch
                {
                    "middle" => CefMouseButtonType.Middle,
                    "right" => CefMouseButtonType.Right,
                    _ => CefMouseButtonType.Left
                };
                // A mouse-up is flagged when Kind is up, and Clicks is passed as the click count.
                host!.SendMouseClickEvent(position, button, request.Kind == "up", request.Clicks);
                return;
            default:
                throw new ArgumentException("The mouse event is not supported.");
        }
    }

    internal void Key(KeyBrowser request)
    {
        RequirePage();
        // An unsupported Kind throws while the event is built, before anything is sent.
        host!.SendKeyEvent(new CefKeyEvent
        {
            EventType = request.Kind switch
            {
                "down" => CefKeyEventType.RawKeyDown,
                "up" => CefKeyEventType.KeyUp,
                "char" => CefKeyEventType.Char,
                _ => throw new ArgumentException("The key event is not supported.")
            },
            WindowsKeyCode = request.WindowsKeyCode,
            NativeKeyCode = request.NativeKeyCode,
            Character = (char)request.Character,
            UnmodifiedCharacter = (char)request.Character,
            Modifiers = (CefEventFlags)(uint)request.Modifiers
        });
    }

    internal void Text(string text)
    {
        RequirePage();
        // Commits the whole string as IME text instead of key events.
        host!.ImeCommitText(text, new(-1, -1), 0);
    }

    internal void Focus(bool focused)
    {
        RequirePage();
        host!.SetFocus(focused);
    }

    private void RequirePage()
    {
        if (closing || browser is null)
            throw new InvalidOperationException("The page stopped. Open an address to start a new page.");
    }

    /// <summary>
    /// Parameters are serialized with System.Text.Json, parsed by CEF into a dictionary and sent
    /// under a fresh id. ReadResult completes the task with the raw result bytes. A zero return
    /// means CEF did not send the call, so the entry is removed and the task faults at once.
    /// </summary>
    internal Task<byte[]> DevTools(string method, object? parameters)
    {
        RequirePage();
        var id = ++nextRead;
        var result = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        reads.Add(id, result);
        using var json = CefRuntime.ParseJson(JsonSerializer.Serialize(parameters), CefJsonParserOptions.Default);
        using var value = json.GetDictionary()!;
        if (host!.ExecuteDevToolsMethod(id, method, value) == 0)
        {
            reads.Remove(id);
            result.TrySetException(new InvalidOperationException("The Chromium page refused the DevTools request."));
        }
        return result.Task;
    }

    private void ReadResult(int id, bool success, IntPtr result, int length)
    {
        // Ids not in reads, such as ones already failed, are ignored.
        if (!reads.Remove(id, out var read)) return;
        var value = new byte[length];
        // Copies length bytes out of the native buffer into a managed array.
        Marshal.Copy(result, value, 0, length);
        if (success)
            read.TrySetResult(value);
        else
            read.TrySetException(new InvalidOperationException(Encoding.UTF8.GetString(value)));
    }

    /// <summary>
    /// Faults every pending DevTools read and the current navigation; Dispose handles a pending
    /// Create.
    /// </summary>
    private void FailPending()
    {
        foreach (var read in reads.Values)
            read.TrySetException(new InvalidOperationException("The page stopped. Open an address to start a new page."));
        reads.Clear();
        navigation?.TrySetException(new InvalidOperationException(
            "The page stopped. Open an address to start a new page."));
        navigation = null;
    }

    private void Stopped(string reason)
    {
        // Once Close has begun, a DevTools detach or process exit publishes nothing.
        if (closing) return;
        FailPending();
        publish("chromium.stopped", new BrowserStopped(Id, reason));
        // The close task is dropped here; callers observe it through Closed.
        _ = Close();
    }

    internal Task Close()
    {
        // Repeated closes share one task; the page is only released once the browser reports it
        // has closed, or at once when no browser has been created yet.
        if (closing) return closed.Task;
        // Set before FailPending and CloseBrowser so callbacks raised during closing see it.
        closing = true;
        FailPending();
        if (host is null)
            BeforeClose();
        else
            host.CloseBrowser(true);
        return closed.Task;
    }

    /// <summary>
    /// Releases resources, tells the owner, then completes Closed, so awaiters resume only after
    /// removal.
    /// </summary>
    private void BeforeClose()
    {
        Dispose();
        removed(Id);
        closed.TrySetResult();
    }

    /// <summary>
    /// Faults a pending Create, then releases the DevTools registration, host, browser, context and
    /// frame file in that order, nulling each CEF field.
    /// </summary>
    public void Dispose()
    {
        creating?.TrySetException(new InvalidOperationException(
            "The page stopped. Open an address to start a new page."));
        creating = null;
        observer?.Dispose();
        observer = null;
        host?.Dispose();
        host = null;
        browser?.Dispose();
        browser = null;
        context?.Dispose();
        context = null;
        frame.Dispose();
    }

    private unsafe void Paint(CefPaintElementType type, CefRectangle[] dirty, IntPtr buffer, int width, int height)
    {
        if (closing) return;
        // Four bytes per pixel, so 800×600 needs 1,920,000 bytes; checked throws instead of
        // wrapping on overflow.
        var length = checked(width * height * 4);
        if (type == CefPaintElementType.View)
        {
            // Buffers are reallocated only when the size changes.
            if (viewPixels.Length != length) viewPixels = new byte[length];
            new ReadOnlySpan<byte>(buffer.ToPointer(), length).CopyTo(viewPixels);
            viewWidth = width;
            viewHeight = height;
        }
        else
        {
            if (popupPixels.Length != length) popupPixels = new byte[length];
            new ReadOnlySpan<byte>(buffer.ToPointer(), length).CopyTo(popupPixels);
            popupWidth = width;
            popupHeight = height;
        }
        // View paints pass their dirty rectangles through, while a popup paint marks the whole
        // view dirty.
        PublishPaint(type == CefPaintElementType.View
            ? [.. dirty.Select(rect => new FrameRectangle(rect.X, rect.Y, rect.Width, rect.Height))]
            : [new FrameRectangle(0, 0, viewWidth, viewHeight)]);
    }

    private void PublishPaint(FrameRectangle[] dirty)
    {
        // Nothing is published until the first view paint has set a size.
        if (viewWidth == 0 || viewHeight == 0) return;
        ReadOnlySpan<byte> image = viewPixels;
        if (popupVisible && popupWidth > 0 && popupHeight > 0)
        {
            // The popup is drawn apart from the page and is composited
            // source-over in premultiplied colors.
            if (composed.Length != viewPixels.Length) composed = new byte[viewPixels.Length];
            viewPixels.CopyTo(composed, 0);
            // Scaling by Scale converts popup bounds to pixels: X 100 at Scale 1.5 gives 150.
            var left = (int)Math.Round(popupRect.X * Scale);
            var top = (int)Math.Round(popupRect.Y * Scale);
            // Both loops clip to the popup and the view; a popup above or left of the view starts
            // at the first row or column inside it.
            for (var y = Math.Max(0, -top); y < popupHeight && y + top < viewHeight; y++)
                for (var x = Math.Max(0, -left); x < popupWidth && x + left < viewWidth; x++)
                {
                    var source = (y * popupWidth + x) * 4;
                    var destination = ((y + top) * viewWidth + x + left) * 4;
                    // With popup alpha 128 the inverse is 127; a channel of 100 over a destination
                    // of 200 gives 100 + (200×127+127)/255 = 100 + 100 = 200, capped at 255.
                    var inverse = 255 - popupPixels[source + 3];
                    for (var channel = 0; channel < 4; channel++)
                        composed[destination + channel] = (byte)Math.Min(255,
                            popupPixels[source + channel] + (composed[destination + channel] * inverse + 127) / 255);
                }
            image = composed;
        }
        var sequence = frame.Write(image, viewWidth, viewHeight);
        // A zero sequence publishes no frame event.
        if (sequence != 0)
            publish("chromium.frame", new BrowserFrame(
                Id, frame.Path, sequence, viewWidth, viewHeight, dirty));
    }

    private sealed class PageContext(ServicePage page) : CefRequestContextHandler
    {
        protected override void OnRequestContextInitialized(CefRequestContext requestContext)
        {
            // Disposes only this callback's reference; the page keeps its own from CreateContext.
            requestContext.Dispose();
            page.ContextInitialized();
        }

        protected override CefResourceRequestHandler? GetResourceRequestHandler(
            CefBrowser browser, CefFrame frame, CefRequest request, bool isNavigation,
            bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }
    }

    private sealed class PageClient : CefClient
    {
        /// <summary>
        /// Each handler is built once and returned on every CEF query.
        /// </summary>
        private readonly PageRender render;
        private readonly PageLife life;
        private readonly PageDisplay display;
        private readonly PageLoad load;
        private readonly PageRequest request;

        internal PageClient(ServicePage page)
        {
            render = new(page);
            life = new(page);
            display = new(page);
            load = new(page);
            request = new(page);
        }

        protected override CefRenderHandler GetRenderHandler() => render;

        protected override CefLifeSpanHandler GetLifeSpanHandler() => life;

        protected override CefDisplayHandler GetDisplayHandler() => display;

        protected override CefLoadHandler GetLoadHandler() => load;

        protected override CefRequestHandler GetRequestHandler() => request;
    }

    private sealed class PageLife(ServicePage page) : CefLifeSpanHandler
    {
        /// <summary>
        /// OnBeforeClose is routed to BeforeClose, which completes Closed.
        /// </summary>
        protected override void OnBeforeClose(CefBrowser browser) => page.BeforeClose();
    }

    private sealed class PageLoad(ServicePage page) : CefLoadHandler
    {
        protected override void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
            => page.LoadingChanged(isLoading);

        protected override void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
        {
            // Only the main frame settles navigation.
            if (frame.IsMain) page.FinishNavigation();
        }

        protected override void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode,
            string errorText, string failedUrl)
        {
            if (frame.IsMain)
                page.FinishNavigation(new InvalidOperationException(
                    $"The page could not be loaded: {errorText} ({(int)errorCode})."));
        }
    }

    private sealed class PageDisplay(ServicePage page) : CefDisplayHandler
    {
        protected override void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
            => page.AddressChanged(frame, url);

        protected override bool OnCursorChange(CefBrowser browser, IntPtr cursorHandle, CefCursorType type, CefCursorInfo customCursorInfo)
        {
            // Cursor types not listed are reported as arrow.
            var name = type switch
            {
                CefCursorType.Hand => "hand",
                CefCursorType.IBeam => "text",
                CefCursorType.Wait or CefCursorType.Progress => "wait",
                CefCursorType.ColumnResize or CefCursorType.EastResize or CefCursorType.WestResize or CefCursorType.EastWestResize => "resize-ew",
                CefCursorType.RowResize or CefCursorType.NorthResize or CefCursorType.SouthResize or CefCursorType.NorthSouthResize => "resize-ns",
                CefCursorType.Move => "move",
                _ => "arrow"
            };
            page.publish("chromium.cursor", new BrowserCursor(page.Id, name));
            // Returning true tells CEF the cursor change was handled.
            return true;
        }
    }

    private sealed class PageRequest(ServicePage page) : CefRequestHandler
    {
        protected override CefResourceRequestHandler? GetResourceRequestHandler(
            CefBrowser browser, CefFrame frame, CefRequest request, bool isNavigation,
            bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }

        protected override void OnRenderProcessTerminated(CefBrowser browser, CefTerminationStatus status,
            int errorCode, string errorString) => page.Stopped(errorString);
    }

    private sealed class PageDevTools(ServicePage page) : CefDevToolsMessageObserver
    {
        /// <summary>
        /// Returning false lets CEF parse the message and call OnDevToolsMethodResult or
        /// OnDevToolsEvent.
        /// </summary>
        protected override bool OnDevToolsMessage(CefBrowser browser, IntPtr message, int messageSize) => false;

        protected override void OnDevToolsMethodResult(CefBrowser browser, int messageId,
            bool success, IntPtr result, int resultSize)
            => page.ReadResult(messageId, success, result, resultSize);

        protected override void OnDevToolsEvent(CefBrowser browser, string method,
            IntPtr parameters, int parametersSize)
        {
        }

        protected override void OnDevToolsAgentAttached(CefBrowser browser)
        {
        }

        /// <summary>
        /// A detached DevTools agent is treated as the page stopping.
        /// </summary>
        protected override void OnDevToolsAgentDetached(CefBrowser browser)
            => page.Stopped("The page stopped. Open an address to start a new page.");
    }

    private sealed class PageRender(ServicePage page) : CefRenderHandler
    {
        protected override CefAccessibilityHandler? GetAccessibilityHandler() => null;

        protected override void GetViewRect(CefBrowser browser, out CefRectangle rect)
            => rect = new(0, 0, page.Width, page.Height);

        protected override bool GetScreenInfo(CefBrowser browser, CefScreenInfo info)
        {
            info.DeviceScaleFactor = (float)page.Scale;
            return true;
        }

        protected override void OnPopupSize(CefBrowser browser, CefRectangle rect)
            => page.popupRect = rect;

        protected override void OnPopupShow(CefBrowser browser, bool show)
        {
            page.popupVisible = show;
            // Hiding the popup zeroes its size and repaints the whole view, so the popup leaves
            // the published frame.
            if (!show)
            {
                page.popupWidth = page.popupHeight = 0;
                page.PublishPaint([new(0, 0, page.viewWidth, page.viewHeight)]);
            }
        }

        protected override void OnPaint(CefBrowser browser, CefPaintElementType type, CefRectangle[] dirtyRects,
            IntPtr buffer, int width, int height)
            => page.Paint(type, dirtyRects, buffer, width, height);

        protected override void OnAcceleratedPaint(CefBrowser browser, CefPaintElementType type,
            CefRectangle[] dirtyRects, CefAcceleratedPaintInfo info)
        {
        }

        protected override void OnScrollOffsetChanged(CefBrowser browser, double x, double y)
        {
        }

        protected override void OnImeCompositionRangeChanged(CefBrowser browser, CefRange selectedRange,
            CefRectangle[] characterBounds)
        {
        }
    }
}
