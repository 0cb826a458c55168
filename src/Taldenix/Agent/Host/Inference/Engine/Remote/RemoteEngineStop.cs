using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;

namespace Taldenix.Agent.Host.Inference.Engine.Remote;

/// <summary>
/// What ending the engine gave.
/// </summary>
/// <param name="Shutdown">What the engine reported while it finished, or null when it gave no report.</param>
/// <param name="Exit">How the process ended.</param>
public sealed record RemoteEngineStop(EngineShutdownResult? Shutdown, EngineExit Exit);
