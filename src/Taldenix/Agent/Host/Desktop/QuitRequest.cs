using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Wraps up the plugins' work before the application lets Avalonia close the window.
/// </summary>
/// <remarks>
/// The first quit request is vetoed and starts the wrap-up on the thread pool. Requests that arrive
/// while the wrap-up runs are vetoed as well. Once the wrap-up has finished or failed, the close
/// procedure is called, and later requests are forwarded to it. When the user cancels the wrap-up,
/// the quit ends there and the next request starts a fresh wrap-up.
/// </remarks>
internal sealed class QuitRequest
{
    private Func<bool>? close;
    private readonly WorkStops workStops;
    private readonly ILogger logger;
    private readonly object gate = new();
    private Task? waiting;
    private bool closing;

    public QuitRequest(Func<bool> close, WorkStops workStops, ILogger logger)
    {
        this.close = close;
        this.workStops = workStops;
        this.logger = logger;
    }

    /// <summary>
    /// Asks to quit. While the wrap-up has not finished, this returns <see langword="true"/> (Avalonia
    /// vetoes the quit) and starts the wrap-up if it is not already running. Once the wrap-up has
    /// finished, the request is forwarded to the close procedure and its result is returned.
    /// </summary>
    internal bool Request()
    {
        lock (gate)
        {
            if (closing)
            {
                // Only reached after the wrap-up has finished or failed, so the close procedure is
                // called directly and its answer decides whether Avalonia lets the quit through.
                return close!();
            }

            if (waiting is null)
            {
                // Detached: the tray's command handler immediately retries the quit, which lands straight back
                // here and must find the wrap-up already in flight rather than starting a second one.
                waiting = Task.Run(WrapUpAndCloseAsync);
            }

            // Every request before the wrap-up finishes is vetoed, including the one that started
            // it.
            return true;
        }
    }

    /// <summary>
    /// Stops the running work, then lets the close through.
    /// </summary>
    private async Task WrapUpAndCloseAsync()
    {
        try
        {
            // Any result is discarded; only a cancellation keeps the application open, and any
            // other failure still ends in the close.
            _ = await workStops.StopWorkAsync(WorkStopOperation.Quit, "Quit").ConfigureAwait(false);
        }
        catch (WorkStopCancelledException)
        {
            // The user chose to keep working: the quit stops here. The next quit request starts a fresh
            // wrap-up, because the latch is released here.
            lock (gate)
            {
                waiting = null;
            }

            return;
        }
        catch (Exception ex)
        {
            // Logged as text rather than as the exception object.
            logger.Information("Quitting without waiting for running work: {ErrorDetails}", LiveDiagnostics.ExceptionText(ex));
        }

        // Set under the lock before calling close, so a request racing with this call is forwarded
        // instead of starting another wrap-up.
        lock (gate)
        {
            closing = true;
            waiting = null;
        }

        // Called outside the lock, because the close procedure may raise a fresh quit request that
        // has to take the lock.
        close!();
    }
}
