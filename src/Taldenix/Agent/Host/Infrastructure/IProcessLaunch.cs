using System.Diagnostics;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// One validated spawn attempt with a cleanup path if startup fails.
/// </summary>
internal interface IProcessLaunch : IDisposable
{
    ProcessStartInfo StartInfo { get; }
    ExecutionPolicy Policy { get; }
    IPseudoTerminalDevice? Terminal { get; }
    /// <summary>
    /// Reports the spawned process id; disposing without it takes the failed-startup cleanup path.
    /// </summary>
    void Started(int processId);
}
