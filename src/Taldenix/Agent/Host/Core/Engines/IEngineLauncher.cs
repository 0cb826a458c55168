using System.IO;

namespace Taldenix.Agent.Host.Core.Engines;

/// <summary>
/// Why an engine process exists: running a driver, or answering an environment probe.
/// </summary>
public enum EngineProcessPurpose
{
    Engine,
    Probe,
}

/// <summary>
/// Starts engine processes and reports the ones currently live.
/// </summary>
public interface IEngineLauncher
{
    Task<IEngineProcess> StartAsync(EngineLaunchRequest request, CancellationToken cancellationToken);
    IReadOnlyList<EngineProcessSnapshot> Snapshot();
}

/// <summary>
/// One engine process, spoken to over its protocol input and output streams.
/// </summary>
public interface IEngineProcess : IAsyncDisposable
{
    Guid Id { get; }
    int ProcessId { get; }
    Stream ProtocolInput { get; }
    Stream ProtocolOutput { get; }
    /// <summary>
    /// Completes when the process exits, for whatever reason.
    /// </summary>
    Task<EngineExit> Exited { get; }
    /// <summary>
    /// The grace period bounds the wait before the process is ended.
    /// </summary>
    Task<EngineExit> StopAsync(TimeSpan grace);
}
