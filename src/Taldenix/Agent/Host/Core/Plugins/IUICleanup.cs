using System.Runtime.Loader;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Narrow UI service the otherwise UI-unknown plugin engine uses to release
/// exactly one assembly context's owned controls before managed unload.
/// Removal is independent of retirement acknowledgement: once every captured
/// reference has been disarmed, the plugin's own UI no longer owns any thread
/// that its timeout could wait for.
/// </summary>
/// <param name="context">
/// The module-private Avalonia owner through which a captured sender is
/// located and detached. It is never a UI terminal identity.
/// </param>
/// <param name="cancellationToken">
/// Cancels waiting for the UI thread; cancellation leaves any not-yet-run
/// marshalled warning suppression and removal to complete normally.
/// </param>
/// <returns>
/// Completes after every session-owned sender has stopped invoking immutable
/// host or plugin code.
/// </returns>
public interface IUICleanup
{
    /// <summary>
    /// Releases the controls owned by the given load context.
    /// </summary>
    ValueTask ReleaseAsync(
        AssemblyLoadContext context,
        CancellationToken cancellationToken);
}
