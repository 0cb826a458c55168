namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The agent's platform seam. Every operating system the application runs on
/// contributes through one of these and is resolved once in the composition
/// root. The application layers above never reference a platform directly.
/// </summary>
interface IDesktopPlatform {
    /// <summary>
    /// Makes the process ready to present its user interface, before anything
    /// with an opinion about the platform runs.
    /// </summary>
    void PrepareProcess();

    /// <summary>
    /// The placement policy applied to every application surface.
    /// </summary>
    IAppLayout Layout { get; }

    /// <summary>
    /// The session store locks of this platform.
    /// </summary>
    ISessionStoreLocks SessionStoreLocks { get; }

    /// <summary>
    /// Registers the platform's implementations of the lower seams the
    /// application and host layers declare, and bootstraps any operating
    /// system state those implementations depend on.
    /// </summary>
    void AddServices(IServiceCollection services, PlatformPaths paths);
}

/// <summary>
/// A platform's own exit path: ends the process with the given exit code.
/// </summary>
interface IImmediateExit {
    /// <summary>
    /// Expected not to return; callers should not rely on any code after this call running.
    /// </summary>
    void Exit(int code);
}

/// <summary>
/// What a relaunch starts: either an application bundle or an executable with its arguments.
/// </summary>
abstract record RelaunchTarget;

sealed record BundleRelaunchTarget(string BundlePath) : RelaunchTarget;

sealed record ExecutableRelaunchTarget(
    string ExecutablePath,
    IReadOnlyList<string> Arguments) : RelaunchTarget {
    /// <summary>
    /// Builds a target that starts the same process path again with the same arguments, minus the
    /// duplicated executable path.
    /// </summary>
    internal static ExecutableRelaunchTarget Of(
        string processPath,
        IReadOnlyList<string> commandLineArguments) {
        // An empty process path leaves nothing to start, so it is rejected before the runtime-host
        // check reads its file name.
        ArgumentException.ThrowIfNullOrEmpty(processPath);
        ArgumentNullException.ThrowIfNull(commandLineArguments);

        var runtimeHost = Path.GetFileNameWithoutExtension(processPath) == "dotnet";
        var executablePath = processPath;
        // Under the dotnet runtime host the first argument is the application assembly and must be
        // kept; otherwise it is the executable path itself and is dropped. For example ["app.dll",
        // "--x"] stays whole under dotnet, while ["/opt/app", "--x"] becomes ["--x"].
        var arguments = commandLineArguments.Skip(runtimeHost ? 0 : 1).ToList();
        return new ExecutableRelaunchTarget(executablePath, arguments.AsReadOnly());
    }
}

/// <summary>
/// The platform seam that can start a replacement launch and ask the
/// existing process to leave. Platforms without a safe relaunch path
/// keep the unsupported fallback.
/// </summary>
interface IApplicationRelauncher {
    /// <summary>
    /// The reason is a description of why the relaunch was requested; the unsupported fallback
    /// refuses instead of relaunching.
    /// </summary>
    void ScheduleRelaunch(string reason);
}

/// <summary>
/// Null from the task means the dialog produced no answer, such as when the user cancels.
/// </summary>
partial interface INativeShellDialog {
}
