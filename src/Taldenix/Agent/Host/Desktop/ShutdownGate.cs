using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Desktop.Platform;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Decides what happens when somebody tries to close Taldenix.
/// </summary>
/// <remarks>
/// A close request starts the orderly shutdown and parks the window until it finishes.
/// <list type="bullet">
/// <item>a shutdown that finishes inside <see cref="Deadline"/> closes cleanly, with no dialog;</item>
/// <item>when the shutdown does not finish inside the deadline, or fails, the user is asked whether to
/// quit anyway or keep waiting; after keeping waiting, the next close request asks again;</item>
/// <item>quitting anyway hands the stall reason to the quit-anyway callback.</item>
/// </list>
/// </remarks>
internal sealed class ShutdownGate
{
    private enum Phase
    {
        Idle,
        Closing,
        Stalled,
        Asking,
    }

    internal const string DialogTitle = "Taldenix could not finish shutting down";

    internal const string QuitAnywayId = "quit-anyway";
    internal const string KeepWaitingId = "keep-waiting";

    /// <summary>The wrap-up passed its deadline.</summary>
    internal const string ShutdownTimeout = "ShutdownTimeout";

    /// <summary>The wrap-up threw instead of finishing; the application log has the details.</summary>
    internal const string ShutdownFailed = "ShutdownFailed";

    /// <summary>How long the orderly shutdown may take before the user is asked.</summary>
    internal static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);

    private readonly Func<Task> close;
    private readonly INativeShellDialog dialog;
    private readonly Action<string> quitAnyway;
    private readonly ILogger logger;
    private readonly TimeSpan deadline;

    private readonly object gate = new();
    private readonly CancellationTokenSource allowed = new();

    private Phase phase = Phase.Idle;
    private string? stallReason;
    private bool closeAllowed;

    internal ShutdownGate(Func<Task> close, INativeShellDialog dialog, Action<string> quitAnyway, ILogger logger, TimeSpan? deadline = null)
    {
        this.close = close;
        this.dialog = dialog;
        this.quitAnyway = quitAnyway;
        this.logger = logger;
        this.deadline = deadline ?? Deadline;
    }

    /// <summary>Whether a close has been asked for; the window is already parked when this is true.</summary>
    internal bool IsClosing
    {
        get
        {
            lock (gate)
            {
                // Once the close is allowed, the window is closing as well.
                return phase != Phase.Idle || closeAllowed;
            }
        }
    }

    /// <summary>
    /// Whether the orderly shutdown is finished and the parked close may go through.
    /// </summary>
    internal bool IsCloseAllowed
    {
        get
        {
            lock (gate)
            {
                return closeAllowed;
            }
        }
    }

    internal Task? Monitoring { get; private set; }
    internal Task? Asking { get; private set; }

    internal bool RequestClose()
    {
        Phase start;
        string? why;

        lock (gate)
        {
            // Returning false stops parking the window, so the close goes through.
            if (closeAllowed)
            {
                return false;
            }

            // Idle starts the shutdown and Stalled reopens the dialog; Closing and Asking map to
            // themselves, so a repeated request changes nothing and is vetoed.
            start = phase switch
            {
                Phase.Idle => Phase.Closing,
                Phase.Stalled => Phase.Asking,
                _ => phase,
            };
            if (start == phase)
            {
                return true;
            }

            phase = start;
            why = stallReason;
        }

        // Started outside the lock, because both paths take the lock again and may call back into
        // this method.
        if (start == Phase.Closing)
        {
            Monitoring = MonitorAsync();
        }
        else
        {
            // The reason is non-null here, because the phase only becomes Stalled after Stall has
            // set it.
            Asking = AskAsync(why!);
        }

        return true;
    }

    /// <summary>
    /// Opens the gate once the orderly shutdown has finished, so no stall is reported or asked about
    /// afterwards.
    /// </summary>
    internal void AllowClose()
    {
        lock (gate)
        {
            closeAllowed = true;
        }

        // After the flag: the wrap-up may be waiting on this token and must find the gate already open.
        allowed.Cancel();
    }

    private async Task MonitorAsync()
    {
        Task closing;
        try
        {
            // A close that throws synchronously is turned into a faulted task, so it reaches the
            // same failure path as one that faults later.
            closing = close();
        }
        catch (Exception closeStartupFailure)
        {
            closing = Task.FromException(closeStartupFailure);
        }

        // Cancelling the allowed token ends the delay early; the IsCloseAllowed check then tells
        // that apart from a real timeout, so no dialog is shown.
        var finished = await Task.WhenAny(closing, Task.Delay(deadline, allowed.Token)).ConfigureAwait(false);
        if (!ReferenceEquals(finished, closing) && !IsCloseAllowed)
        {
            logger.Warning("Orderly shutdown did not finish within {Deadline}; asking the user whether to quit anyway", deadline);
            Stall(ShutdownTimeout);
            _ = RequestClose();
        }

        // Still awaited after a timeout, so a shutdown that fails later can change the stall
        // reason to ShutdownFailed while the dialog is open or after the user keeps waiting.
        try
        {
            await closing.ConfigureAwait(false);
        }
        catch (Exception wrapUpFailure)
        {
            logger.Error("Orderly shutdown failed; asking the user whether to quit anyway: {Shape}", ExceptionLogText.Shape(wrapUpFailure));
            Stall(ShutdownFailed);
            _ = RequestClose();
        }
    }

    private void Stall(string reason)
    {
        lock (gate)
        {
            if (closeAllowed)
            {
                // The close already went through; there is nothing left to ask about.
                return;
            }

            stallReason = reason;

            // A close request that already arrived asks now; one that arrives later stalls straight into
            // the dialog instead of starting a second wrap-up of work that is already running.
            if (phase == Phase.Closing)
            {
                // Only Closing moves to Stalled; a dialog that is already Asking keeps its phase,
                // and its answer reads the newest reason.
                phase = Phase.Stalled;
            }
        }
    }

    private async Task AskAsync(string reason)
    {
        // Leave the caller's frame before the dialog is built.
        await Task.Yield();

        var stalled = reason == ShutdownFailed
            ? "Shutdown failed. The application log has the details."
            : $"Shutdown has not finished after {deadline.TotalSeconds:0} seconds.";

        var request = new NativeShellDialogRequest(
            title: DialogTitle,
            message: $"{stalled} Quit anyway ends Taldenix now, without finishing shutdown.",
            buttons:
            [
                new NativeShellDialogButton(QuitAnywayId, "Quit anyway"),
                new NativeShellDialogButton(KeepWaitingId, "Keep waiting"),
            ],
            defaultButtonId: KeepWaitingId);

        string? choice;
        try
        {
            // The wait for the native modal runs on the thread pool.
            choice = await Task.Run(() => dialog.ShowAsync(request, allowed.Token), allowed.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (allowed.IsCancellationRequested)
        {
            return;
        }
        catch (Exception failure)
        {
            // Without a dialog there is nobody to answer, so the quit goes ahead.
            logger.Error("The shutdown dialog could not be shown: {ErrorDetails}", LiveDiagnostics.ExceptionText(failure));
            // A null choice is not KeepWaitingId, so it falls through to quitting anyway.
            choice = null;
        }

        lock (gate)
        {
            // The shutdown finished while the dialog was open, so the normal close already
            // applies.
            if (closeAllowed)
            {
                return;
            }

            if (choice == KeepWaitingId)
            {
                logger.Information("The user chose to keep waiting for shutdown");
                // Returns to Stalled rather than Closing, so the next close request opens the
                // dialog again.
                phase = Phase.Stalled;
                return;
            }

            // A failure that came in after the dialog opened takes priority over the reason the
            // dialog was shown for.
            reason = stallReason ?? reason;
        }

        logger.Warning("Quitting without orderly shutdown ({ExitReason}); dialog result {Choice}", reason, choice ?? "none");
        quitAnyway(reason);
    }
}
