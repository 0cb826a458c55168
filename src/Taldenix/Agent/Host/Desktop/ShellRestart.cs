using System;
using System.Threading;
using Taldenix.Agent.Host.Core;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
///     Ends the application through the shell's close flow when an orderly restart or a quit is asked
///     for. Until a close request is connected, an orderly restart is only logged.
/// </summary>
internal sealed class ShellRestart : IApplicationRestart
{
    Serilog.ILogger log;
    Func<bool>? requestClose;
    Func<bool>? closing;
    string? relaunchReason;

    /// <param name="logger">Where restarts and quits are logged.</param>
    public ShellRestart(ILogger logger)
    {
        log = logger;
    }

    /// <summary>
    ///     The reason of the last orderly restart that was asked for; <see langword="null" /> until one
    ///     was asked for.
    /// </summary>
    internal string? RelaunchReason => Volatile.Read(in relaunchReason);

    /// <summary>
    ///     Connects the close flow, once the shell has that much of life: <paramref name="close" /> asks
    ///     the first window to shut, <paramref name="isClosing" /> answers whether a close is already
    ///     under way.
    /// </summary>
    internal void ConnectQuit(Func<bool> close, Func<bool> isClosing)
    {
        Volatile.Write(ref closing, isClosing ?? throw new ArgumentNullException(nameof(isClosing)));
        // The close request is published after the closing check, so a reader that sees it never
        // finds the check missing.
        Volatile.Write(ref requestClose, close ?? throw new ArgumentNullException(nameof(close)));
    }

    /// <summary>
    ///     Refuses a close that is already under way, or one asked for before the close flow is connected.
    /// </summary>
    internal bool TryQuit(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Func<bool>? ask = Volatile.Read(in requestClose);
        if (ask is null)
            return false;

        Func<bool>? isClosing = Volatile.Read(in closing);
        // Without a check, or while a close is already under way, a second close request is not
        // sent.
        if (isClosing is null || isClosing())
            return false;

        log.Warning("Quitting the application ({Reason})", reason);
        // Whether the window agreed to close is ignored; once asked, the quit counts as started.
        _ = ask();
        return true;
    }

    /// <inheritdoc />
    public void RestartOrderly(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // The reason is stored before the close request, so the close flow can already read it
        // through RelaunchReason.
        Volatile.Write(ref relaunchReason, reason);
        log.Warning("Restarting the application through orderly shutdown ({Reason})", reason);
        if (Volatile.Read(in requestClose) is { } close)
        {
            _ = close();
            return;
        }

        // Nothing ends the application here; the reason stays recorded for a later look.
        log.Error("An orderly restart was chosen ({Reason}), but no close request is connected", reason);
    }
}
