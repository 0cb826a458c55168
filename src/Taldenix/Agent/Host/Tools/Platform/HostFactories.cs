/*
 * Maps each platform abstraction the tool host needs to a concrete implementation, with PDF work
 * going to the Pdfium engine and application inspection, desktop control and system browser
 * control going to macOS implementations. Each factory call returns a new instance. It also
 * declares the macOS-only set of native calls behind a click, from reading windows and the
 * accessibility tree to posting private down and up events or invoking an accessibility element.
 */
using Taldenix.Agent.Host.AppIdentity.MacOS;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Pdf;
using Taldenix.Common.Pdf.Pdfium;
namespace Taldenix.Agent.Host.Tools.Platform;

public static class ToolsPlatform
{
    public static IPdfEngine CreatePdfEngine() => new PdfiumEngine();
    public static IApplicationArtifactInspector CreateApplicationArtifactInspector() => new MacApplicationArtifactInspector();
    public static IDesktopControl CreateDesktopControl() => new MacDesktopControl();
    public static ISystemBrowserControl CreateSystemBrowserControl() => new MacSystemBrowserControl();
}

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal interface IMacClickCalls : IDisposable
{
    Task<IReadOnlyList<MacWindowCapture.Window>> ReadWindowsAsync(int processId,CancellationToken cancellationToken);
    string ReadTree(int processId,IReadOnlyList<MacWindowCapture.Window> windows);
    int? FrontmostProcess();
    MacWindowCapture.Window PrepareTarget(MacWindowCapture.Window window,out DesktopForegroundObservation foreground);
    DesktopLabelComparison ReadLabel(MacWindowCapture.Window window,DesktopAction action);
    DesktopRouteAttempt PreparePrivate(MacWindowCapture.Window window,DesktopAction action);
    void PostPrivateDown();
    void PostPrivateUp();
    /// <summary>
    /// The returned handle and the out operation name are what InvokeAccessibility takes.
    /// </summary>
    nint FindAccessibilityCandidate(MacWindowCapture.Window window,DesktopAction action,out string operation);
    DesktopRouteAttempt InvokeAccessibility(nint element,string operation);
}
