using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Tools.Platform;

// Stand-ins for the macOS desktop and system-browser controls that ToolsPlatform names: the
// native controls (window capture, accessibility, synthetic input) are not part of this source,
// and this build runs where they would not work. Like the headless tools, they report the
// capability as unavailable instead of acting.

internal sealed class MacDesktopControl : IDesktopControl
{
    internal const string Message = "Desktop control is not available on this system.";

    public Task<DesktopApplication> FindAsync(string application, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Message);

    public Task<DesktopObservation> ActAsync(DesktopAction action, CancellationToken cancellationToken = default)
        => Task.FromResult(new DesktopObservation(null, action.WindowId, DesktopInputState.NotSent, [], null!, null!,
            [], [], null, "capability-unavailable", Message));
}

internal sealed class MacSystemBrowserControl : ISystemBrowserControl
{
    internal const string Message = "System browser control is not available on this system.";

    public Task<SystemBrowserReadiness> GetReadinessAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new SystemBrowserReadiness(false, null!, Message, false, null, null));

    public Task RequestCaptureAsync(CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(Message);

    public Task<SystemBrowserObservation> ActAsync(SystemBrowserAction action, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(Message);
}
