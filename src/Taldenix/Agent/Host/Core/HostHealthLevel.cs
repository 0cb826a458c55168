namespace Taldenix.Agent.Host.Core;

/// <summary>The overall health of the host.</summary>
public enum HostHealthLevel
{
    /// <summary>
    /// Every part of the host is working.
    /// </summary>
    Healthy,
    /// <summary>
    /// The host runs with reduced function.
    /// </summary>
    Degraded,
    Failed,
}
