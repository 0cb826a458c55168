// Stand-in for Xilium.CefGlue's browser objects (the Chromium Embedded Framework, a renderer that no
// registry serves here). A page renders nothing: a load calls the client's handlers as the engine
// would (loading state, address change, a paint of the view's size, the cursor, load end), input is
// taken and dropped, and every DevTools method is answered with an error.
using System.Runtime.InteropServices;
using System.Text;

namespace Xilium.CefGlue;

public sealed class CefRequestContext : IDisposable
{
    private CefRequestContext(CefRequestContextSettings settings) => Settings = settings;

    internal CefRequestContextSettings Settings { get; }

    /// <summary>Creates the context; the handler hears that it is ready in a later UI task.</summary>
    public static CefRequestContext CreateContext(CefRequestContextSettings settings, CefRequestContextHandler? handler)
    {
        var context = new CefRequestContext(settings);
        if (handler is not null)
        {
            CefRuntime.Post(() => handler.RequestContextInitialized(new CefRequestContext(settings)));
        }
        return context;
    }

    public void Dispose()
    {
    }
}

public sealed class CefRegistration : IDisposable
{
    private Action? release;

    internal CefRegistration(Action release) => this.release = release;

    public void Dispose()
    {
        release?.Invoke();
        release = null;
    }
}

public sealed class CefFrame : IDisposable
{
    private readonly CefBrowser browser;

    internal CefFrame(CefBrowser browser) => this.browser = browser;

    /// <summary>
    /// Every frame reports true here, while in CEF only the main frame does; this stub only ever
    /// creates main frames.
    /// </summary>
    public bool IsMain => true;

    public void LoadUrl(string url) => browser.Load(url);

    public void Dispose()
    {
    }
}

public sealed class CefBrowser : IDisposable
{
    private readonly CefClient client;
    private string address = "about:blank";

    internal CefBrowser(CefClient client)
    {
        this.client = client;
        Host = new CefBrowserHost(this);
    }

    internal CefBrowserHost Host { get; }

    internal CefClient Client => client;

    internal bool Closed { get; set; }

    public bool IsLoading { get; private set; }

    public CefBrowserHost GetHost() => Host;

    public CefFrame GetMainFrame() => new(this);

    public void StopLoad()
    {
        if (IsLoading)
        {
            IsLoading = false;
            CefRuntime.Post(() => client.Load?.LoadingStateChange(this, false));
        }
    }

    internal void Load(string url)
    {
        IsLoading = true;
        CefRuntime.Post(() =>
        {
            if (Closed || !IsLoading)
            {
                return;
            }

            address = url;
            var frame = new CefFrame(this);
            client.Load?.LoadingStateChange(this, true);
            client.Display?.AddressChange(this, frame, address);
            Paint();
            client.Display?.CursorChange(this, CefCursorType.Pointer);
            IsLoading = false;
            // Every load here reports status 200 and never calls OnLoadError, whatever the URL;
            // CEF reports the real HTTP status and calls OnLoadError when a load fails.
            client.Load?.LoadEnd(this, frame, 200);
            client.Load?.LoadingStateChange(this, false);
        });
    }

    /// <summary>Paints the whole view, in device pixels, as an opaque white page.</summary>
    internal void Paint()
    {
        var render = client.Render;
        if (Closed || render is null)
        {
            return;
        }

        var view = render.ViewRect(this);
        var scale = render.Scale(this);
        var width = (int)Math.Ceiling(view.Width * scale);
        var height = (int)Math.Ceiling(view.Height * scale);
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var pixels = new byte[checked(width * height * 4)];
        pixels.AsSpan().Fill(0xFF);
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            render.Paint(this, CefPaintElementType.View, [new CefRectangle(0, 0, width, height)],
                handle.AddrOfPinnedObject(), width, height);
        }
        finally
        {
            handle.Free();
        }
    }

    public void Dispose()
    {
    }
}

public sealed class CefBrowserHost : IDisposable
{
    private readonly CefBrowser browser;
    private readonly List<CefDevToolsMessageObserver> observers = [];

    internal CefBrowserHost(CefBrowser browser) => this.browser = browser;

    public static CefBrowser? CreateBrowserSync(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings,
        string url, CefDictionaryValue? extraInfo, CefRequestContext? requestContext)
    {
        // The window info, settings, extra info and request context are ignored here, and a
        // browser is always returned; CEF can return null when creation fails.
        var browser = new CefBrowser(client);
        browser.Load(string.IsNullOrEmpty(url) ? "about:blank" : url);
        return browser;
    }

    public CefRegistration AddDevToolsMessageObserver(CefDevToolsMessageObserver observer)
    {
        observers.Add(observer);
        return new CefRegistration(() => observers.Remove(observer));
    }

    /// <summary>Answers every method with a DevTools error: the stand-in runs no page.</summary>
    public int ExecuteDevToolsMethod(int messageId, string method, CefDictionaryValue? parameters)
    {
        if (browser.Closed)
        {
            return 0;
        }

        CefRuntime.Post(() =>
        {
            var error = Encoding.UTF8.GetBytes(
                $"The browser engine stand-in runs no pages, so it cannot answer {method}.");
            var handle = GCHandle.Alloc(error, GCHandleType.Pinned);
            try
            {
                foreach (var observer in observers.ToArray())
                {
                    observer.MethodResult(browser, messageId, false, handle.AddrOfPinnedObject(), error.Length);
                }
            }
            finally
            {
                handle.Free();
            }
        });
        // A messageId of 0 comes back as 0 here; CEF makes up a new ID for 0 and returns 0 only on
        // failure, and its error result is a JSON dictionary rather than plain text.
        return messageId;
    }

    public void NotifyScreenInfoChanged()
    {
    }

    public void WasResized() => CefRuntime.Post(browser.Paint);

    public void SendMouseMoveEvent(CefMouseEvent mouseEvent, bool mouseLeave)
    {
    }

    public void SendMouseWheelEvent(CefMouseEvent mouseEvent, int deltaX, int deltaY)
    {
    }

    public void SendMouseClickEvent(CefMouseEvent mouseEvent, CefMouseButtonType type, bool mouseUp, int clickCount)
    {
    }

    public void SendKeyEvent(CefKeyEvent keyEvent)
    {
    }

    public void ImeCommitText(string text, CefRange replacementRange, int relativeCursorPosition)
    {
    }

    public void SetFocus(bool focus)
    {
    }

    public void CloseBrowser(bool forceClose)
    {
        // forceClose is ignored: the browser always closes and hears OnBeforeClose, with no
        // DoClose or page unload step as in CEF.
        CefRuntime.Post(() =>
        {
            if (browser.Closed)
            {
                return;
            }

            browser.Closed = true;
            browser.Client.LifeSpan?.BeforeClose(browser);
        });
    }

    public void Dispose()
    {
    }
}
