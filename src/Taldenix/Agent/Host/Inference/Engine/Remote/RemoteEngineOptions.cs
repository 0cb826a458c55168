using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Serilog;

namespace Taldenix.Agent.Host.Inference.Engine.Remote;

/// <summary>
/// How the daemon talks to a process it launched.
/// </summary>
/// <param name="PingInterval">How often the engine is asked whether it is still alive.</param>
/// <param name="ShutdownGrace">
/// How long the engine is given to exit on its own before the daemon ends it.
/// </param>
public sealed record RemoteEngineOptions(
    TimeSpan PingInterval,
    TimeSpan ShutdownGrace)
{
    /// <summary>Receives what the engine reports while it works.</summary>
    public Action<EngineStatus>? OnStatus { get; init; }

    /// <summary>The clock the limits are measured with.</summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>The largest message either side is prepared to read.</summary>
    public int FrameLimit { get; init; } = 64 * 1024 * 1024;

    /// <summary>Receives what the channel does.</summary>
    public ILogger Logger { get; init; } = Log.Logger;

    /// <summary>How quickly a healthy local engine answers and how quickly the daemon reacts.</summary>
    public static RemoteEngineOptions Default { get; } = new(
        PingInterval: TimeSpan.FromSeconds(10),
        ShutdownGrace: TimeSpan.FromSeconds(30));
}
