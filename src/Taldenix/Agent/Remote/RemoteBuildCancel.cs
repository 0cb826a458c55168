namespace Taldenix.Agent.Remote;

/// <summary>
/// Asks a build run to cancel, naming the owner and the run.
/// </summary>
public sealed record RemoteBuildCancel(Guid OwnerId, Guid RunId);

/// <summary>
/// The cancel receipt: whether the request was recorded, the run's state at the
/// instant of the answer, and whether that state is terminal.
/// </summary>
public sealed record RemoteBuildCancelled(bool CancellationRequested, string TerminalState, bool Settled);
