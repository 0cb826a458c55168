using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// POSIX controlling terminal whose slave descriptor can be installed into a process.
/// </summary>
internal interface IPseudoTerminalFactory
{
    /// <summary>
    /// The device is disposable, so the caller owns closing it.
    /// </summary>
    IPseudoTerminalDevice Open(TerminalSize size);
}

internal interface IPseudoTerminalDevice : IDisposable
{
    string Name { get; }
    Stream Input { get; }
    Stream Output { get; }
    /// <summary>
    /// Changes the window size of the running terminal after it was opened with an initial size.
    /// </summary>
    void Resize(TerminalSize size);
    /// <summary>
    /// Closes the host's slave descriptor once it has been installed in the child process.
    /// </summary>
    void ReleaseSlave();
}
