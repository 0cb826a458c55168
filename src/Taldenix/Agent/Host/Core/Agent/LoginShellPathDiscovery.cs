namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Where a discovered process path came from.</summary>
public enum ProcessPathSource
{
    /// <summary>
    /// The path came from an actual login shell.
    /// </summary>
    LoginShell,
    /// <summary>
    /// The shell could not be used, so the inherited process path is returned instead.
    /// </summary>
    InheritedFallback,
}

/// <summary>Discovers the process search path a login shell would use.</summary>
public interface ILoginShellPathDiscovery
{
    /// <summary>
    /// The result reports which source supplied the path.
    /// </summary>
    Task<ProcessPathResult> DiscoverAsync(CancellationToken cancellationToken);
}
