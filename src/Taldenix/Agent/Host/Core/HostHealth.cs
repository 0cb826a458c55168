/*
 * Maps application and plugin catalog state to one level and reason, in priority order: a startup
 * failure gives Failed, then a recovery problem or else the first catalog problem gives Degraded,
 * and otherwise the result is Healthy.
 */
#nullable enable
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Combines retained startup failures with plugin ingestion outcome.
/// </summary>
public sealed record HostHealth(HostHealthLevel Level, string? Reason)
{
    /// <summary>Derives badge status without introducing another state owner.</summary>
    public static HostHealth From(ApplicationState app, PluginCatalogSnapshot catalog)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(catalog);
        if (app.Failure is not null)
        {
            return new HostHealth(HostHealthLevel.Failed, app.Failure);
        }
        PluginLoadLogProblem? recovery = catalog.RecoveryProblem;
        if (recovery is not null)
        {
            return new HostHealth(HostHealthLevel.Degraded, recovery.Description);
        }
        // IsDefaultOrEmpty also covers an uninitialized array, so Problems[0] is read only when an
        // element exists.
        if (!catalog.Problems.IsDefaultOrEmpty)
        {
            return new HostHealth(HostHealthLevel.Degraded, catalog.Problems[0].Message);
        }
        return new HostHealth(HostHealthLevel.Healthy, null);
    }
}
