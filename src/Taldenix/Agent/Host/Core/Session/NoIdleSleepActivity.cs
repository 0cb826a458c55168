namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// An idle-sleep guard for hosts that cannot hold one: holding and releasing
/// do nothing.
/// </summary>
public sealed class NoIdleSleepActivity : IIdleSleepActivity
{
    /// <summary>
    /// Reports that no guard is really held, so callers can tell the holds here have no effect.
    /// </summary>
    public bool IsSupported => false;

    public void Hold(string reason)
    {
        // Checks the reason the same way a real guard would, so callers cannot pass a blank reason
        // unnoticed here.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
    }

    public void Release()
    {
    }
}
