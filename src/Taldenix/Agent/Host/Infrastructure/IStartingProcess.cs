using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Owns pipe-drain observation before posting a process-start event.
/// </summary>
internal interface IStartingProcess : IManagedProcessSession
{
    Task Startup { get; }
    /// <summary>
    /// Hands the exit observation to this session, which then owns awaiting it.
    /// </summary>
    void OwnExitObservation(Task observation);
}
