namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Keeps the application in the foreground while work runs, where the platform supports it.</summary>
public interface IForegroundKeeper : IAsyncDisposable
{
    /// <summary>
    /// When false, Start has no effect on the platform.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// Keeping stays in effect until the keeper is disposed.
    /// </summary>
    void Start();
}
