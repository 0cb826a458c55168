using Xilium.CefGlue;

namespace Taldenix.Chromium.Service.Platform;

/// <summary>
/// What differs between systems when the service starts Chromium: the switches, where the runtime
/// lives, the process state around initialization and the sandbox.
/// </summary>
public interface IChromiumServicePlatform
{
    /// <summary>Shapes the browser process's command-line switches.</summary>
    void OnBeforeCommandLineProcessing(CefCommandLine commandLine);

    /// <summary>Fills the settings for this system and returns the path of the Chromium library.</summary>
    string Configure(CefSettings settings, string payloadRoot);

    /// <summary>Runs just before Chromium initializes.</summary>
    void PrepareProcess();

    /// <summary>Runs once Chromium's initialization has returned.</summary>
    void RestoreProcess();

    /// <summary>The sandbox information handed to Chromium, taken from the service's arguments.</summary>
    nint SandboxInfo(IReadOnlyList<string> arguments);

    /// <summary>A problem with the sandbox for the given store, or null when there is none.</summary>
    string? CheckSandbox(string root);
}
