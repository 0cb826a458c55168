/*
 * Captures images of one process's on-screen windows through ScreenCaptureKit and orders them by
 * the CoreGraphics on-screen window list. ReadAsync keeps windows whose owner matches the process
 * ID and whose frame is non-empty, then builds a single-window filter and a configuration sized in
 * pixels, and awaits one screenshot per window. A failed window becomes an entry with a
 * CaptureMessage and no image. Native objects are released in finally blocks, and Granted and
 * RequestAsync check and request screen-capture permission.
 */
using System.Runtime.InteropServices;
using System.Globalization;
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Host.Tools.Platform;

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class MacWindowCapture
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private static readonly nint Framework = NativeLibrary.Load("/System/Library/Frameworks/ScreenCaptureKit.framework/ScreenCaptureKit");
    [DllImport(CoreGraphics)][return: MarshalAs(UnmanagedType.I1)] private static extern bool CGPreflightScreenCaptureAccess();
    [DllImport(CoreGraphics)][return: MarshalAs(UnmanagedType.I1)] private static extern bool CGRequestScreenCaptureAccess();
    [DllImport(CoreGraphics)] private static extern nint CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);
    internal static bool Granted => CGPreflightScreenCaptureAccess();
    internal static Task RequestAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The result is ignored and the task completes at once, so callers re-check Granted
        // afterwards.
        CGRequestScreenCaptureAccess();
        return Task.CompletedTask;
    }
    internal static async Task<IReadOnlyList<Window>> ReadAsync(int pid,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Reading Framework makes sure ScreenCaptureKit is loaded before its classes are looked up
        // by name.
        GC.KeepAlive(Framework);
        // The two 1 arguments exclude desktop windows and keep on-screen windows only.
        var content=await MacBrowserNative.CallAsync(block=>MacBrowserNative.Send(MacBrowserNative.Class("SCShareableContent"),MacBrowserNative.Selector("getShareableContentExcludingDesktopWindows:onScreenWindowsOnly:completionHandler:"),(byte)1,(byte)1,block)).ConfigureAwait(false);
        var windows=new List<Window>();
        try
        {
            foreach(var item in MacBrowserNative.Array(MacBrowserNative.Get(content,"windows")))
            {
                var capture=new ScreenshotRequest();
                if ((int)MacBrowserNative.Get(MacBrowserNative.Get(item,"owningApplication"),"processID")!=pid) continue;
                var frame=MacBrowserNative.GetRect(item,MacBrowserNative.Selector("frame"));
                if (frame.Size.Width<=0||frame.Size.Height<=0) continue;
                cancellationToken.ThrowIfCancellationRequested();
                capture.filter=MacBrowserNative.Send(MacBrowserNative.Get(MacBrowserNative.Class("SCContentFilter"),"alloc"),MacBrowserNative.Selector("initWithDesktopIndependentWindow:"),item);
                capture.config=MacBrowserNative.New("SCStreamConfiguration");
                try
                {
                    var scale=MacBrowserNative.GetFloat(capture.filter,MacBrowserNative.Selector("pointPixelScale"));
                    var identity=((uint)MacBrowserNative.Get(item,"windowID")).ToString(CultureInfo.InvariantCulture);
                    // A window without a usable scale still gets an entry, with no image and zero
                    // pixel size; the finally below still releases filter and config on this
                    // continue.
                    if (!double.IsFinite(scale)||scale<=0) { windows.Add(new(identity,frame,null,0,0,"The window has no capture scale.")); continue; }
                    // A 800 by 600.5 point frame at scale 2 asks for 1600 by 1201 pixels.
                    var width=Math.Ceiling(frame.Size.Width*scale);
                    var height=Math.Ceiling(frame.Size.Height*scale);
                    try
                    {
                        // The checked casts throw OverflowException, which the
                        // InvalidOperationException handler below does not catch.
                        MacBrowserNative.Send(capture.config,MacBrowserNative.Selector("setWidth:"),checked((nint)width));
                        MacBrowserNative.Send(capture.config,MacBrowserNative.Selector("setHeight:"),checked((nint)height));
                        MacBrowserNative.Send(capture.config,MacBrowserNative.Selector("setShowsCursor:"),(nint)0);
                        MacBrowserNative.Send(capture.config,MacBrowserNative.Selector("setIgnoreShadowsSingleWindow:"),(nint)1);
                        var image=await MacBrowserNative.CallAsync(capture.Capture).ConfigureAwait(false);
                        try
                        {
                            // Throwing here routes a missing image to the handler that records the
                            // requested width and height with the message.
                            if (image==0) throw new InvalidOperationException("The window has no capture image.");
                            windows.Add(new(identity,frame,new(identity,MacBrowserNative.Text(MacBrowserNative.Get(item,"title")),new(frame.Origin.X,frame.Origin.Y,frame.Size.Width,frame.Size.Height),MacBrowserNative.Png(image)),MacBrowserNative.CGImageGetWidth(image),MacBrowserNative.CGImageGetHeight(image),null));
                        }
                        finally { if(image!=0) MacBrowserNative.CFRelease(image); }
                    }catch(InvalidOperationException exception){ windows.Add(new(identity,frame,null,width,height,exception.Message)); }
                }
                finally
                {
                    MacBrowserNative.CFRelease(capture.filter);
                    MacBrowserNative.CFRelease(capture.config);
                }
            }
        }
        finally { MacBrowserNative.CFRelease(content); }
        // Option 1 lists on-screen windows only; if the list is unavailable, every entry gets the
        // note, giving " Window order is unknown." when CaptureMessage was null.
        var list=CGWindowListCopyWindowInfo(1,0);
        if (list==0) return [.. windows.Select(w=>w with { CaptureMessage=$"{w.CaptureMessage} Window order is unknown." })];
        try
        {
            var ids=new List<string>();
            foreach(var item in MacBrowserNative.Array(list))
            {
                // Matches the owner PID and collects each window number in list order, as text to
                // compare with Window.Id.
                if ((int)MacBrowserNative.Get(MacBrowserNative.Send(item,MacBrowserNative.Selector("objectForKey:"),MacBrowserNative.String("kCGWindowOwnerPID")),"intValue")!=pid) continue;
                var identity=MacBrowserNative.Send(item,MacBrowserNative.Selector("objectForKey:"),MacBrowserNative.String("kCGWindowNumber"));
                ids.Add(((uint)MacBrowserNative.Get(identity,"unsignedIntValue")).ToString(CultureInfo.InvariantCulture));
            }
            // A window missing from the list gets the note and sorts last through int.MaxValue;
            // OrderBy is stable, so with ids [7, 3] captured windows 3, 9, 7 come out as 7, 3, 9.
            return [.. windows.Select(w=>ids.Contains(w.Id)?w:w with { CaptureMessage=$"{w.CaptureMessage} Window order is unknown." }).OrderBy(w=>{var order=ids.IndexOf(w.Id);return order<0?int.MaxValue:order;})];
        }
        finally { MacBrowserNative.CFRelease(list); }
    }
    /// <summary>
    /// PixelWidth and PixelHeight are the image size on success, the requested size after a failed
    /// capture, and zero when the scale was unusable.
    /// </summary>
    internal sealed record Window(string Id,MacBrowserNative.Rect Frame,DesktopWindow? Image,double PixelWidth,double PixelHeight,string? CaptureMessage);
    /// <summary>
    /// Holds the filter and configuration so Capture can be handed to CallAsync, which supplies the
    /// completion block.
    /// </summary>
    private sealed class ScreenshotRequest
    {
        public nint filter;
        public nint config;
        internal void Capture(nint block) => MacBrowserNative.Send(MacBrowserNative.Class("SCScreenshotManager"),MacBrowserNative.Selector("captureImageWithFilter:configuration:completionHandler:"),filter,config,block);
    }
}
