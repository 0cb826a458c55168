namespace Taldenix.Agent.Host.Core;

/// <summary>Restarts the application in an orderly way.</summary>
public interface IApplicationRestart
{
    /// <summary>
    /// The reason states why the application is being restarted.
    /// </summary>
    void RestartOrderly(string reason);
}
