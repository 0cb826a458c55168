// Stand-in for Xilium.CefGlue's handler base classes (the Chromium Embedded Framework, a renderer that
// no registry serves here): the callbacks the service overrides, with internal entry points through
// which the stand-in engine calls them.
namespace Xilium.CefGlue;

public abstract class CefApp
{
    protected virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
    {
    }

    internal void BeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        => OnBeforeCommandLineProcessing(processType, commandLine);
}

public abstract class CefClient
{
    protected virtual CefRenderHandler? GetRenderHandler() => null;

    protected virtual CefLifeSpanHandler? GetLifeSpanHandler() => null;

    protected virtual CefDisplayHandler? GetDisplayHandler() => null;

    protected virtual CefLoadHandler? GetLoadHandler() => null;

    protected virtual CefRequestHandler? GetRequestHandler() => null;

    internal CefRenderHandler? Render => GetRenderHandler();

    internal CefLifeSpanHandler? LifeSpan => GetLifeSpanHandler();

    internal CefDisplayHandler? Display => GetDisplayHandler();

    internal CefLoadHandler? Load => GetLoadHandler();

    internal CefRequestHandler? Request => GetRequestHandler();
}

public abstract class CefRenderHandler
{
    protected virtual CefAccessibilityHandler? GetAccessibilityHandler() => null;

    protected abstract void GetViewRect(CefBrowser browser, out CefRectangle rect);

    protected virtual bool GetScreenInfo(CefBrowser browser, CefScreenInfo screenInfo) => false;

    protected virtual void OnPopupSize(CefBrowser browser, CefRectangle rect)
    {
    }

    protected virtual void OnPopupShow(CefBrowser browser, bool show)
    {
    }

    protected abstract void OnPaint(CefBrowser browser, CefPaintElementType type, CefRectangle[] dirtyRects,
        IntPtr buffer, int width, int height);

    protected virtual void OnAcceleratedPaint(CefBrowser browser, CefPaintElementType type,
        CefRectangle[] dirtyRects, CefAcceleratedPaintInfo info)
    {
    }

    protected virtual void OnScrollOffsetChanged(CefBrowser browser, double x, double y)
    {
    }

    protected virtual void OnImeCompositionRangeChanged(CefBrowser browser, CefRange selectedRange,
        CefRectangle[] characterBounds)
    {
    }

    internal CefRectangle ViewRect(CefBrowser browser)
    {
        GetViewRect(browser, out var rect);
        return rect;
    }

    internal float Scale(CefBrowser browser)
    {
        var info = new CefScreenInfo();
        return GetScreenInfo(browser, info) && info.DeviceScaleFactor > 0 ? info.DeviceScaleFactor : 1;
    }

    internal void Paint(CefBrowser browser, CefPaintElementType type, CefRectangle[] dirty, IntPtr buffer,
        int width, int height) => OnPaint(browser, type, dirty, buffer, width, height);
}

public abstract class CefLifeSpanHandler
{
    protected virtual void OnBeforeClose(CefBrowser browser)
    {
    }

    internal void BeforeClose(CefBrowser browser) => OnBeforeClose(browser);
}

public abstract class CefLoadHandler
{
    protected virtual void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
    {
    }

    protected virtual void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
    {
    }

    protected virtual void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode,
        string errorText, string failedUrl)
    {
    }

    /// <summary>
    /// canGoBack and canGoForward are always false here, while CEF reports them from the browser's
    /// navigation history.
    /// </summary>
    internal void LoadingStateChange(CefBrowser browser, bool isLoading)
        => OnLoadingStateChange(browser, isLoading, false, false);

    internal void LoadEnd(CefBrowser browser, CefFrame frame, int status) => OnLoadEnd(browser, frame, status);
}

public abstract class CefDisplayHandler
{
    protected virtual void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
    {
    }

    protected virtual bool OnCursorChange(CefBrowser browser, IntPtr cursorHandle, CefCursorType type,
        CefCursorInfo customCursorInfo) => false;

    internal void AddressChange(CefBrowser browser, CefFrame frame, string url) => OnAddressChange(browser, frame, url);

    /// <summary>
    /// The cursor handle is always IntPtr.Zero with empty custom cursor info here, while CEF passes
    /// the platform cursor handle.
    /// </summary>
    internal void CursorChange(CefBrowser browser, CefCursorType type)
        => OnCursorChange(browser, IntPtr.Zero, type, new CefCursorInfo());
}

/// <summary>
/// Nothing in the stub calls these methods, so request interception and render process termination
/// never happen, while CEF calls them for each request and when a renderer exits.
/// </summary>
public abstract class CefRequestHandler
{
    protected virtual CefResourceRequestHandler? GetResourceRequestHandler(CefBrowser browser, CefFrame frame,
        CefRequest request, bool isNavigation, bool isDownload, string requestInitiator,
        ref bool disableDefaultHandling) => null;

    protected virtual void OnRenderProcessTerminated(CefBrowser browser, CefTerminationStatus status,
        int errorCode, string errorString)
    {
    }
}

public abstract class CefRequestContextHandler
{
    protected virtual void OnRequestContextInitialized(CefRequestContext requestContext)
    {
    }

    protected virtual CefResourceRequestHandler? GetResourceRequestHandler(CefBrowser browser, CefFrame frame,
        CefRequest request, bool isNavigation, bool isDownload, string requestInitiator,
        ref bool disableDefaultHandling) => null;

    internal void RequestContextInitialized(CefRequestContext context) => OnRequestContextInitialized(context);
}

/// <summary>
/// Only OnDevToolsMethodResult is ever called here; messages, events and agent attach or detach
/// never reach an observer, unlike in CEF.
/// </summary>
public abstract class CefDevToolsMessageObserver
{
    protected virtual bool OnDevToolsMessage(CefBrowser browser, IntPtr message, int messageSize) => false;

    protected virtual void OnDevToolsMethodResult(CefBrowser browser, int messageId, bool success, IntPtr result,
        int resultSize)
    {
    }

    protected virtual void OnDevToolsEvent(CefBrowser browser, string method, IntPtr parameters, int parametersSize)
    {
    }

    protected virtual void OnDevToolsAgentAttached(CefBrowser browser)
    {
    }

    protected virtual void OnDevToolsAgentDetached(CefBrowser browser)
    {
    }

    internal void MethodResult(CefBrowser browser, int id, bool success, IntPtr result, int size)
        => OnDevToolsMethodResult(browser, id, success, result, size);
}
