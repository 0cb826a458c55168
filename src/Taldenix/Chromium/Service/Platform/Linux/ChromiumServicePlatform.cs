using System.Collections.Generic;
using System.IO;
using Xilium.CefGlue;

namespace Taldenix.Chromium.Service.Platform.Linux;

/// <summary>
/// The Linux platform for the service: the Chromium runtime lies in the payload's cef folder and
/// runs its own message-loop thread; no sandbox information is passed.
/// </summary>
public sealed class ChromiumServicePlatform : IChromiumServicePlatform
{
    public void OnBeforeCommandLineProcessing(CefCommandLine commandLine)
    {
    }

    public string Configure(CefSettings settings, string payloadRoot)
    {
        var cef = Path.Combine(payloadRoot, "cef");
        settings.MultiThreadedMessageLoop = true;
        settings.ResourcesDirPath = cef;
        settings.LocalesDirPath = Path.Combine(cef, "locales");
        // Empty makes the engine relaunch the current executable for its subprocesses.
        settings.BrowserSubprocessPath = string.Empty;
        return Path.Combine(cef, "libcef.so");
    }

    public void PrepareProcess()
    {
    }

    public void RestoreProcess()
    {
    }

    public nint SandboxInfo(IReadOnlyList<string> arguments) => nint.Zero;

    public string? CheckSandbox(string root) => null;
}
