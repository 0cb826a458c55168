using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Desktop.Platform;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Leaves the process without the framework's own shutdown, for a process that cannot quit along
/// ordinary lines.
/// </summary>
/// <remarks>
/// The detached thread stands in for a main thread that may already be blocked. It is only
/// started once the relaunch has been scheduled and the log has been flushed, so the only thing
/// left skipped is the teardown that cannot run.
/// </remarks>
internal sealed class ForcedExit
{
    private readonly ApplicationRunDiagnostics run;
    private readonly IApplicationRelauncher relauncher;
    private readonly ILogger logger;
    private readonly Action flush;
    private readonly Action<int> exit;
    private readonly Action<int> hardExit;
    private readonly TimeSpan backstopDelay;

    // The exit can be requested more than once; only the first request acts.
    private int started;

    /// <summary>
    /// Creates the coordinator with its real collaborators, substituting for tests.
    /// </summary>
    internal ForcedExit(ApplicationRunDiagnostics run, IApplicationRelauncher relauncher, ILogger logger,
        IImmediateExit immediateExit, Action? flush = null, Action<int>? exit = null, TimeSpan? backstopDelay = null)
    {
        this.run = run;
        this.relauncher = relauncher;
        this.logger = logger;
        this.flush = flush ?? Log.CloseAndFlush;
        this.exit = exit ?? Environment.Exit;
        this.hardExit = immediateExit.Exit;
        this.backstopDelay = backstopDelay ?? BackstopDelay;
    }

    /// <summary>
    /// Exits for a reason that has been established before the framework's shutdown is skipped.
    /// </summary>
    internal void Exit(string exitReason, bool relaunch)
    {
        Exit(exitReason, relaunch, attributedPlugin: null, evidence: []);
    }

    /// <summary>
    /// Exits for a reason already established, with whatever of its cause the process could learn
    /// beforehand.
    /// </summary>
    internal void Exit(string exitReason, bool relaunch, string? attributedPlugin, IReadOnlyList<string> evidence)
    {
        ArgumentException.ThrowIfNullOrEmpty(exitReason);
        ArgumentNullException.ThrowIfNull(evidence);

        // Atomic, so concurrent calls from several threads still let only one proceed.
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            return;
        }

        // Recorded first, before relaunch or flush, so the reason is in the run record even if
        // later steps fail.
        run.RecordForcedExit(exitReason, attributedPlugin, evidence);

        if (relaunch)
        {
            try
            {
                // A failed relaunch is logged and the exit goes on; the process still leaves.
                relauncher.ScheduleRelaunch(exitReason);
            }
            catch (Exception exception)
            {
                logger.Error("The application could not schedule its relaunch: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
            }
        }

        // Flushed before the backstop starts, since a hard exit would drop buffered log events.
        flush();

        // A background thread so the process can still end once the main thread returns from Main.
        Action<int> backstop = hardExit;
        TimeSpan delay = backstopDelay;
        new Thread(() =>
        {
            Thread.Sleep(delay);
            backstop(1);
        })
        {
            IsBackground = true,
            Name = "Forced exit backstop"
        }.Start();

        // If the normal exit hangs in teardown, the backstop ends the process after the delay,
        // five seconds by default.
        exit(1);
    }

    /// <summary>
    /// How long a forced exit waits for the polite one before skipping it.
    /// </summary>
    internal static readonly TimeSpan BackstopDelay = TimeSpan.FromSeconds(5);
}
