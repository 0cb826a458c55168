using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>A process session the host manages, with its policy and output.</summary>
public interface IManagedProcessSession : IProcessSession, IAsyncDisposable
{
    /// <summary>
    /// The execution policy the session was started under.
    /// </summary>
    ExecutionPolicy Policy { get; }

    IProcessOutput Output { get; }

    /// <summary>
    /// Disposing the returned handle ends the subscription; the callback gets each snapshot along
    /// with a token.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<ProcessSnapshot, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Limits the remaining time the process has to shut down.
    /// </summary>
    Task ArmShutdownDeadlineAsync(TimeSpan remaining, CancellationToken cancellationToken = default);
}
