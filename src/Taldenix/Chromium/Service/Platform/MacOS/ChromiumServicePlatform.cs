using System.Collections.Generic;
using System.IO;
using Xilium.CefGlue;

namespace Taldenix.Chromium.Service.Platform.MacOS;

/// <summary>
/// The macOS platform for the service.
///
/// The Chromium runtime lives in the app's Contents/Frameworks folder, and
/// browser subprocesses are launched from the helper app shipped beside it,
/// pinned through CefSettings.BrowserSubprocessPath.
/// </summary>
public sealed class ChromiumServicePlatform : IChromiumServicePlatform
{
    public void OnBeforeCommandLineProcessing(CefCommandLine commandLine)
    {
        // Nothing shapes the switches on macOS.
    }

    public string Configure(CefSettings settings, string payloadRoot)
    {
        // payloadRoot sits inside Contents, so its parent is the Contents folder.
        var contentsRoot = Path.GetFullPath(Path.Combine(payloadRoot, ".."));
        var frameworks = Path.Combine(contentsRoot, "Frameworks");
        var framework = Path.Combine(frameworks, "Chromium Embedded Framework.framework");

        // The service drives Chromium's message loop itself instead of a separate thread.
        settings.MultiThreadedMessageLoop = false;
        settings.FrameworkDirPath = framework;
        // The parent of Contents, for example App.app for App.app/Contents.
        settings.MainBundlePath = Path.GetDirectoryName(contentsRoot); // The app bundle root.
        // Subprocesses start from the helper app in Frameworks instead of the main executable.
        settings.BrowserSubprocessPath =
            Path.Combine(frameworks, "Taldenix Chromium Helper.app", "Contents", "MacOS",
                "Taldenix Chromium Helper");

        // The framework's library binary, which the caller loads.
        return Path.Combine(framework, "Chromium Embedded Framework");
    }

    /// <summary>
    /// Installs the NSApplication subclass before Chromium initializes, saves
    /// the signal handlers installed at this point so that they can be put
    /// back after Chromium's crash handler has replaced them, and points
    /// Chromium's temporary folder at the system one.
    /// </summary>
    public void PrepareProcess()
    {
        // The subclass must exist before Chromium initializes and looks at NSApp.
        MacApplication.Install();
        // Saved after MacApplication.Install and before Chromium installs its crash handler.
        PosixProcess.SaveSignals();
        PosixProcess.SetChromiumTemporaryDirectory(Path.GetTempPath());
    }

    public void RestoreProcess()
    {
        PosixProcess.RestoreSignals();
    }

    /// <summary>
    /// No sandbox information is passed on macOS.
    /// </summary>
    public nint SandboxInfo(IReadOnlyList<string> arguments) => nint.Zero;

    /// <summary>
    /// A null result means no sandbox problem is reported.
    /// </summary>
    public string CheckSandbox(string root) => null;
}
