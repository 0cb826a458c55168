/*
 * Runs a background thread that ticks every 250 ms and posts a heartbeat to the UI thread, at most
 * one outstanding and at most one per second. The age of the unanswered heartbeat drives a phase
 * machine: Watching, then Stuck with evidence captured, then Asking through a native dialog, then
 * Waiting or Deferred, and finally Exited. While a native modal is open, ticks only track a
 * separate modal hang that is logged and never leads to a dialog, and any open Stuck, Asking or
 * Waiting episode is dropped. Census, dialog and work-stop calls run as tasks that later ticks
 * poll for completion, and per-hang state lives in an Episode. The process exits only through
 * Exit, after the user picks a restart.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Desktop.Platform;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Watches the UI thread with a heartbeat posted once a second and records evidence when it stops answering.
/// It then offers to keep waiting or restart, and can defer a restart until running agent work finishes.
/// While a native modal dialog is open, the watchdog suspends its judgement and only logs a modal hang.
/// The watchdog never restarts on its own; it exits only when the user chooses.
/// </summary>
internal sealed class UiWatchdog : IDisposable
{
    internal const string Title = "Taldenix is not responding";
    /// <summary>
    /// Ids matched by Answer and AnswerDeferred; any other id, including null from a dismissed or
    /// failed dialog, takes the keep-waiting branch.
    /// </summary>
    internal const string KeepWaitingId = "keep-waiting";
    internal const string RestartWhenWorkFinishesId = "restart-when-work-finishes";
    internal const string RestartNowId = "restart-now";
    internal const string KeepWaitingForWorkId = "keep-waiting-for-work";
    internal const string CancelRestartId = "cancel-restart";

    /// <summary>
    /// Minimum spacing between two heartbeat posts, measured from postedAt.
    /// </summary>
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Tick period, so every hang age is observed with a granularity of about a quarter second.
    /// </summary>
    internal static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(250);

    private readonly IUiThreadProbe probe;
    /// <summary>
    /// May return null when nothing is recorded, which ReadWorkItem turns into a null method and
    /// owner.
    /// </summary>
    private readonly Func<RunningWorkItem> currentWorkItem;
    /// <summary>
    /// Maps the declaring type of the running method to the plugin that owns it, or null for host
    /// code.
    /// </summary>
    private readonly Func<Type, PluginWorkOwner?> attribute;
    private readonly Func<CancellationToken, Task<ActivityCensusResult>> census;
    private readonly INativeShellDialog dialog;
    private readonly Func<string, Task> notify;
    private readonly WorkStops workStops;
    private readonly IHangEvidence evidence;
    private readonly IHangExit exit;
    private readonly INativeModals modals;
    private readonly IWindowVisibility visibility;
    private readonly IWindowConditions conditions;
    /// <summary>
    /// Returns Stopwatch timestamps; every stored time is in those units, which Elapsed and Ticks
    /// convert through Stopwatch.Frequency.
    /// </summary>
    private readonly Func<long> clock;
    /// <summary>
    /// Set by Stop; Run's loop waits on it, so it serves as both the tick sleep and the exit
    /// signal.
    /// </summary>
    private readonly ManualResetEventSlim stopped = new();
    /// <summary>
    /// Every census, dialog and work-stop token is linked from this source, so Stop cancels all of
    /// them at once.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();

    private Thread? thread;
    // The watchdog thread increments posted; the heartbeat sets acknowledged on the UI thread, so acknowledged
    // is read and written through volatile access.
    private long posted;
    /// <summary>
    /// Timestamp of the latest post; together with resumedAt or suspendedAt it marks where an
    /// unanswered wait began.
    /// </summary>
    private long postedAt;
    /// <summary>
    /// Sequence of the last answered heartbeat; a value below posted means one heartbeat is still
    /// outstanding.
    /// </summary>
    private long acknowledged;

    // Set only by the watchdog thread.
    private bool suspended;
    /// <summary>
    /// A generation different from this one means a modal opened and closed since the last tick,
    /// even if none is open now.
    /// </summary>
    private long seenModalGeneration;
    /// <summary>
    /// Floor for the modal stuck time, so a heartbeat posted earlier is timed from the moment the
    /// modal appeared.
    /// </summary>
    private long suspendedAt;
    /// <summary>
    /// Floor for the UI stuck time, so time spent under a modal is not counted against the UI
    /// thread.
    /// </summary>
    private long resumedAt;
    private long? modalHangSince;
    private string? modalHangDialog;

    private Phase phase;
    /// <summary>
    /// Non-null whenever phase is Stuck, Asking, Waiting or Deferred, which is why those paths use
    /// the null-forgiving operator.
    /// </summary>
    private Episode? episode;

    internal UiWatchdog(
        IUiThreadProbe probe,
        Func<RunningWorkItem> currentWorkItem,
        Func<Type, PluginWorkOwner?> attribute,
        Func<CancellationToken, Task<ActivityCensusResult>> census,
        WorkStops workStops,
        INativeShellDialog dialog,
        Func<string, Task> notify,
        IHangEvidence evidence,
        IHangExit exit,
        INativeModals modals,
        IWindowVisibility visibility,
        IWindowConditions conditions,
        Func<long>? clock = null)
    {
        this.probe = probe;
        this.currentWorkItem = currentWorkItem;
        this.attribute = attribute;
        this.census = census;
        this.dialog = dialog;
        this.notify = notify;
        this.workStops = workStops;
        this.evidence = evidence;
        this.exit = exit;
        this.modals = modals;
        this.visibility = visibility;
        this.conditions = conditions;
        this.clock = clock ?? Stopwatch.GetTimestamp;
        // Seeded from the current generation so dialogs that closed before construction do not
        // force a resume on the first tick.
        seenModalGeneration = modals.Generation;
    }

    internal void Start()
    {
        // The watchdog can be started only once; Stop and Dispose provide no way back.
        if (thread is not null)
        {
            throw new InvalidOperationException("The UI watchdog has already started.");
        }
        // A background thread, so it does not keep the process alive on shutdown.
        thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "UI watchdog"
        };
        thread.Start();
        Log.Information("UI watchdog started with thresholds {Thresholds}", UiWatchdogThresholds.Default);
    }

    internal void Stop()
    {
        // Repeated calls do nothing, so Dispose can call Stop after an explicit Stop.
        if (stopped.IsSet)
        {
            return;
        }
        stopped.Set();
        stopping.Cancel();
    }

    public void Dispose()
    {
        Stop();
        // Waits up to two seconds for Run to leave its loop before the synchronization objects are
        // disposed.
        thread?.Join(TimeSpan.FromSeconds(2));
        stopping.Dispose();
        stopped.Dispose();
    }

    [SuppressMessage("Reliability", "CA1031", Justification = "The watchdog must survive any fault in a single tick.")]
    private void Run()
    {
        // Wait returns true as soon as stopped is set; otherwise it times out after TickInterval
        // and a tick runs.
        while (!stopped.Wait(TickInterval))
        {
            try
            {
                Tick();
            }
            catch (Exception exception)
            {
                Log.Error("The UI watchdog tick failed: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
            }
        }
        // Cancels any dialog or census still pending once the loop has ended.
        episode?.CancelQuestion();
    }

    /// <summary>
    /// Handles modals first, then resumes, then heartbeats, then takes at most one phase
    /// transition: the first case whose guard holds.
    /// </summary>
    internal void Tick()
    {
        // After Exit nothing more happens, even if the exit call returns.
        if (phase == Phase.Exited || stopped.IsSet)
        {
            return;
        }
        var now = clock();
        var limits = UiWatchdogThresholds.Default;
        // Read once so the comparison and the value stored by Resume are the same snapshot.
        var modalGeneration = modals.Generation;

        // Checked first, because a modal's nested loop also parks the UI dispatch queue: an unanswered probe
        // raised against that starvation is not a restart case.
        if (modals.IsOpen)
        {
            Suspend(now);
            WatchModal(now, limits);
            return;
        }
        // A dialog may have opened and closed between two ticks; either way the UI thread cannot have
        // answered before the queue resumed.
        if (suspended || modalGeneration != seenModalGeneration)
        {
            Resume(now, modalGeneration);
        }

        Heartbeat(now);

        switch (phase)
        {
            // For example, with a heartbeat posted at t and never answered, the hang begins on the
            // first tick where now minus max(postedAt, resumedAt) reaches limits.Evidence.
            case Phase.Watching when UiStuckFor(now) >= limits.Evidence:
                BeginUiHang(now, limits);
                break;
            // Recovery is tested before the ask, so a heartbeat answered at the last moment ends
            // the episode instead of showing a dialog.
            case Phase.Stuck when !IsStuck(now, limits):
                Recover(now);
                break;
            case Phase.Stuck when StuckFor(now) >= limits.Dialog:
                Ask(now);
                break;
            case Phase.Asking when !IsStuck(now, limits):
                Recover(now);
                break;
            // Polls the dialog task; until it completes, Asking simply waits on each tick.
            case Phase.Asking when episode!.Question is { IsCompleted: true } answered:
                Answer(answered, now, limits);
                break;
            case Phase.Waiting when !IsStuck(now, limits):
                Recover(now);
                break;
            // NextAskAt is set by KeepWaiting, so a still-stuck thread is asked again after the
            // growing delay.
            case Phase.Waiting when now >= episode!.NextAskAt:
                Ask(now);
                break;
            // Deferred never goes through Recover here; TickDeferred decides everything, including
            // what happens when the thread answers again.
            case Phase.Deferred:
                TickDeferred(now, limits);
                break;
        }
    }

    private void Suspend(long now)
    {
        if (suspended)
        {
            return;
        }
        suspended = true;
        suspendedAt = now;
        // Only hangs that are still being decided are dropped; a Deferred restart keeps waiting
        // for work.
        if (phase is Phase.Stuck or Phase.Asking or Phase.Waiting)
        {
            Log.Debug("A native modal dialog opened during a {HangKind} hang; the hang ends without a restart", episode!.Kind);
            episode.CancelQuestion();
            episode = null;
            phase = Phase.Watching;
        }
        Log.Debug("The UI watchdog is suspended while a native modal dialog is open");
    }

    /// <summary>
    /// Setting resumedAt moves the floor of UiStuckSince: a heartbeat posted at 10 s under a modal
    /// that closed at 40 s reads as 2 s stuck at 42 s, not 32 s.
    /// </summary>
    private void Resume(long now, long modalGeneration)
    {
        seenModalGeneration = modalGeneration;
        resumedAt = now;
        if (suspended)
        {
            Log.Debug("The UI watchdog resumes after the native modal dialogs closed");
        }
        suspended = false;
        // A modal hang still open when the dialogs close is reported as ended, whether or not the
        // heartbeat was answered.
        if (modalHangSince.HasValue)
        {
            EndModalHang(now);
        }
    }

    private void WatchModal(long now, UiWatchdogThresholds limits)
    {
        var hanging = modalHangSince.HasValue;
        // An answered heartbeat ends the modal hang before a new probe is posted.
        if (hanging && Volatile.Read(in acknowledged) >= posted)
        {
            EndModalHang(now);
        }
        // Probing is how the answered state is learned, so it continues while the hang is unanswered too.
        Heartbeat(now);
        // Re-read because EndModalHang may have just cleared it; the new heartbeat then makes
        // ModalStuckFor zero.
        hanging = modalHangSince.HasValue;
        if (!hanging && ModalStuckFor(now) >= limits.ModalEvidence)
        {
            BeginModalHang(now);
        }
    }

    private TimeSpan ModalStuckFor(long now)
    {
        if (Volatile.Read(in acknowledged) >= posted)
        {
            return TimeSpan.Zero;
        }
        // Timed from whichever came later, the post or the modal opening.
        return Elapsed(Math.Max(postedAt, suspendedAt), now);
    }

    private void BeginModalHang(long now)
    {
        var work = ReadWorkItem();
        var bundle = evidence.Capture();
        // Uses the same floor as ModalStuckFor, so the logged duration matches the age that
        // crossed the threshold.
        modalHangSince = Math.Max(postedAt, suspendedAt);
        modalHangDialog = modals.Current ?? "native dialog";
        Log.Error(
            "The UI thread has not responded for {StuckFor} while the {Dialog} is open; running {WorkItem}; plugin {AttributedPlugin}; saving evidence to {Evidence}; {WindowConditions}",
            Elapsed(modalHangSince.Value, now), modalHangDialog, work.Method ?? "no recorded work item", work.Owner?.ToString() ?? "none (host code)", bundle.Paths, conditions.Read().Describe());
    }

    private void EndModalHang(long now)
    {
        Log.Information("The UI thread responds again after {StuckFor} while the {Dialog} is open", Elapsed(modalHangSince!.Value, now), modalHangDialog);
        modalHangSince = null;
        modalHangDialog = null;
    }

    /// <summary>Posts a heartbeat to the UI thread once the previous one has been answered.</summary>
    private void Heartbeat(long now)
    {
        // Because && binds tighter than ||, a post is skipped while one is outstanding, or when a
        // heartbeat has already been posted less than a second ago; the very first heartbeat
        // (posted == 0) goes out at once.
        if (Volatile.Read(in acknowledged) < posted || posted > 0 && Elapsed(postedAt, now) < HeartbeatInterval)
        {
            return;
        }
        // The sequence is captured by the lambda, so the UI thread acknowledges exactly the
        // heartbeat it ran.
        var sequence = posted + 1;
        posted = sequence;
        postedAt = now;
        try
        {
            probe.Post(() =>
            {
                // SampleVisibility catches its own failures, so the acknowledgement below is
                // always written once the callback runs.
                SampleVisibility();
                Volatile.Write(ref acknowledged, sequence);
            });
        }
        catch (Exception exception)
        {
            // A refused heartbeat is answered rather than retried. Leaving it unanswered could read as a hang
            // when the only fault is the platform refusing to accept it.
            Volatile.Write(ref acknowledged, sequence);
            Log.Warning("The UI watchdog could not post a heartbeat: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
        }
    }

    private TimeSpan UiStuckFor(long now)
    {
        if (Volatile.Read(in acknowledged) >= posted)
        {
            return TimeSpan.Zero;
        }
        // Measured from UiStuckSince, so a modal closing moves the start forward.
        return Elapsed(UiStuckSince, now);
    }

    private long UiStuckSince => Math.Max(postedAt, resumedAt);

    /// <summary>
    /// Uses the same threshold that begins a hang, so an episode ends as soon as the unanswered age
    /// falls below it.
    /// </summary>
    private bool IsStuck(long now, UiWatchdogThresholds limits) => UiStuckFor(now) >= limits.Evidence;

    /// <summary>
    /// Since holds UiStuckSince from when the hang began, so reported durations include the time
    /// before evidence was captured.
    /// </summary>
    private TimeSpan StuckFor(long now) => Elapsed(episode!.Since, now);

    private void BeginUiHang(long now, UiWatchdogThresholds limits)
    {
        var work = ReadWorkItem();
        var bundle = evidence.Capture();
        // The initial keep-waiting delay comes from the thresholds and is doubled in the episode
        // after each keep-waiting answer.
        episode = new Episode(HangKind.UiThread, UiStuckSince, work.Method, work.Owner, bundle.Paths, limits.KeepWaiting);
        phase = Phase.Stuck;
        Log.Error(
            "The UI thread has not responded for {StuckFor}; running {WorkItem}; plugin {AttributedPlugin}; saving evidence to {Evidence}; {WindowConditions}",
            StuckFor(now), work.Method ?? "no recorded work item", work.Owner?.ToString() ?? "none (host code)", bundle.Paths, conditions.Read().Describe());
    }

    private (string? Method, PluginWorkOwner? Owner) ReadWorkItem()
    {
        var work = currentWorkItem();
        // Formats the method as declaring type full name, a dot, then the method name.
        var method = work is null ? null : $"{work.Method.DeclaringType?.FullName}.{work.Method.Name}";
        return (method, work is null ? null : attribute(work.Method.DeclaringType!));
    }

    [SuppressMessage("Reliability", "CA1031", Justification = "A window that cannot be sampled is read as hidden rather than shown.")]
    private void SampleVisibility()
    {
        try
        {
            visibility.SampleOnUiThread();
        }
        catch (Exception exception)
        {
            // Reported once, because this runs on the UI thread once a second.
            if (Interlocked.Exchange(ref visibilitySampleFailed, 1) == 0)
            {
                Log.Warning("The window visibility sample failed: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
            }
        }
    }

    private int visibilitySampleFailed;

    private void Recover(long now)
    {
        var established = episode!;
        // Cancels any dialog on screen, because its question no longer applies.
        established.CancelQuestion();
        Log.Information("The {HangKind} responds again after {StuckFor}", established.Kind, StuckFor(now));
        episode = null;
        phase = Phase.Watching;
    }

    private void Ask(long now)
    {
        var current = episode!;
        var stuckFor = StuckFor(now);
        // NewQuestionToken cancels any earlier question first, so at most one dialog token is live
        // per episode.
        current.Question = AskAsync(current, stuckFor, current.NewQuestionToken(stopping.Token));
        phase = Phase.Asking;
    }

    private async Task<string?> AskAsync(Episode current, TimeSpan stuckFor, CancellationToken cancellationToken)
    {
        // The census is awaited before the dialog, so a census that does not finish delays the
        // dialog until the question token is cancelled.
        var work = await census(cancellationToken).ConfigureAwait(false);
        var message = Describe(current, stuckFor) + "\n\n" + CensusLine(work);
        IReadOnlyList<NativeShellDialogButton> buttons =
        [
            new NativeShellDialogButton(KeepWaitingId, "Keep waiting"),
            new NativeShellDialogButton(RestartWhenWorkFinishesId, "Restart when work finishes"),
            new NativeShellDialogButton(RestartNowId, "Restart now")
        ];
        return await dialog.ShowAsync(
            new NativeShellDialogRequest(Title, message, buttons, KeepWaitingId),
            cancellationToken).ConfigureAwait(false);
    }

    private void Answer(Task<string?> question, long now, UiWatchdogThresholds limits)
    {
        episode!.Question = null;
        // Result is read only on success; a faulted or cancelled task yields null and falls to
        // keep waiting.
        var id = question.IsCompletedSuccessfully ? question.Result : null;
        if (question.IsFaulted)
        {
            Log.Warning("The not responding dialog failed: {ErrorDetails}", LiveDiagnostics.ExceptionText(question.Exception!));
        }
        Log.Information("Not responding dialog answered {Answer} after {StuckFor}", id ?? "nothing", StuckFor(now));
        switch (id)
        {
            case RestartNowId:
                Exit(now);
                break;
            case RestartWhenWorkFinishesId:
                Defer(now, limits);
                break;
            default:
                // Keep waiting, and also the answer of a dismissed, cancelled or failed dialog.
                KeepWaiting(now);
                break;
        }
    }

    private void KeepWaiting(long now)
    {
        var current = episode!;
        // With an initial delay d, the following asks come d, 2d and 4d after each keep-waiting
        // answer.
        current.NextAskAt = now + Ticks(current.KeepWaitingDelay);
        Log.Information("Keep waiting; the not responding dialog asks again in {Delay}", current.KeepWaitingDelay);
        current.KeepWaitingDelay *= 2;
        phase = Phase.Waiting;
    }

    private void Defer(long now, UiWatchdogThresholds limits)
    {
        var current = episode!;
        // Linked to stopping so Stop cancels the work wait, while Cancel restart can cancel this
        // wait alone.
        current.Waiting = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        current.WorkStop = WaitForWorkAsync(current.Waiting.Token);
        // The first deferred dialog appears only after limits.DeferredReask, even if the thread is
        // still stuck.
        current.NextReaskAt = now + Ticks(limits.DeferredReask);
        phase = Phase.Deferred;
    }

    [SuppressMessage("Design", "CA1031", Justification = "A failed notification is reported and the restart still waits for the work.")]
    private async Task WaitForWorkAsync(CancellationToken cancellationToken)
    {
        Log.Information("Restart deferred until running agent work wraps up");
        try
        {
            // A failed notification is only logged; the restart still waits for the work.
            await notify("Taldenix will restart when its agent work finishes.").ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log.Warning("The deferred restart notification failed: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
        }
        await workStops.StopWorkAsync(WorkStopOperation.Restart, "Restart", cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private void TickDeferred(long now, UiWatchdogThresholds limits)
    {
        var current = episode!;
        // Polled like the dialog; a completed task is consumed once by clearing WorkStop.
        if (current.WorkStop is { IsCompleted: true } stop)
        {
            current.WorkStop = null;
            if (stop.IsCompletedSuccessfully)
            {
                Log.Information("The agent work for the deferred restart has stopped");
                Exit(now);
                return;
            }
            // A task's Exception is an AggregateException, so the banner's cancellation is
            // recognised by its inner exception.
            if (stop.Exception?.InnerException is WorkStopCancelledException)
            {
                Log.Information("The deferred restart was cancelled on the work-stop banner");
                current.CancelQuestion();
                episode = null;
                phase = Phase.Watching;
                return;
            }
            // Any other fault is only logged; the episode stays Deferred without a work wait, and
            // a wait cancelled through its own token matches neither branch and is simply dropped.
            if (stop.IsFaulted)
            {
                Log.Warning("The deferred restart could not wait for agent work: {ErrorDetails}", LiveDiagnostics.ExceptionText(stop.Exception!));
            }
        }
        // The phase stays Deferred here, so the restart still follows the work even though nothing
        // is left to ask.
        if (!IsStuck(now, limits))
        {
            // Stopping the work may be what unblocked the window; there is nothing left to choose.
            current.CancelQuestion();
            current.Question = null;
        }
        else if (current.Question is { IsCompleted: true } answered)
        {
            current.Question = null;
            AnswerDeferred(answered, now, limits);
        }
        else if (current.Question is null && now >= current.NextReaskAt)
        {
            // A new dialog starts only when none is outstanding and the re-ask time has passed.
            current.Question = AskDeferredAsync(StuckFor(now), current.NewQuestionToken(stopping.Token));
        }
    }

    private async Task<string?> AskDeferredAsync(TimeSpan stuckFor, CancellationToken cancellationToken)
    {
        var work = await census(cancellationToken).ConfigureAwait(false);
        // For example, 2 busy sessions and 1 active worker read "Taldenix will restart when 3
        // agent tasks finish."
        var remaining = work.Known
            ? "Taldenix will restart when " + Count(work.BusySessionCount + work.ActiveWorkerCount, "agent task finishes", "agent tasks finish") + "."
            : "Taldenix cannot tell whether agent work is still running. It will restart when that work finishes.";
        var buttons = new[]
        {
            new NativeShellDialogButton(KeepWaitingForWorkId, "Keep waiting for work"),
            new NativeShellDialogButton(CancelRestartId, "Cancel restart"),
            new NativeShellDialogButton(RestartNowId, "Restart now")
        };
        return await dialog.ShowAsync(
            new NativeShellDialogRequest(Title, Describe(episode!, stuckFor) + "\n\n" + remaining, buttons, KeepWaitingForWorkId),
            cancellationToken).ConfigureAwait(false);
    }

    private void AnswerDeferred(Task<string?> question, long now, UiWatchdogThresholds limits)
    {
        var current = episode!;
        var id = question.IsCompletedSuccessfully ? question.Result : null;
        Log.Information("Deferred restart dialog answered {Answer}", id ?? "nothing");
        switch (id)
        {
            case RestartNowId:
                Exit(now);
                break;
            case CancelRestartId:
                // Cancels only the work wait, then clears WorkStop so TickDeferred never sees that
                // cancellation, and returns to Waiting with the doubled delay.
                current.Waiting?.Cancel();
                current.WorkStop = null;
                KeepWaiting(now);
                break;
            default:
                // Keep waiting for the work, and also the answer of a dismissed dialog.
                current.NextReaskAt = now + Ticks(limits.DeferredReask);
                break;
        }
    }

    private void Exit(long now)
    {
        var current = episode!;
        // Phase is set first, so every later tick returns at once.
        phase = Phase.Exited;
        current.CancelQuestion();
        exit.Exit(new HangReport(current.Kind, StuckFor(now), current.WorkItem, current.Owner, current.Evidence));
    }

    private static string Describe(Episode current, TimeSpan stuckFor)
    {
        // Seconds rounds to the nearest whole second, so 4.6 s reads "5 seconds".
        var description = string.Create(CultureInfo.InvariantCulture, $"The window has not responded for {Seconds(stuckFor)}.");
        if (current.Owner is null)
        {
            return description;
        }
        return $"{description} It was running the plugin {current.Owner.PluginId} {current.Owner.Version}.";
    }

    /// <summary>
    /// Describes the agent work a census found running, or says plainly that the work could not be counted.
    /// </summary>
    internal static string CensusLine(ActivityCensusResult work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (!work.Known)
        {
            return "Taldenix cannot tell whether agent work is still running.";
        }
        // Zero on both counts is a known, idle state; an unknown census is reported separately
        // above.
        if (work.BusySessionCount == 0 && work.ActiveWorkerCount == 0)
        {
            return "No agent work is running.";
        }
        var sessions = Count(work.BusySessionCount, "agent session", "agent sessions");
        var workers = Count(work.ActiveWorkerCount, "background worker", "background workers");
        var total = work.BusySessionCount + work.ActiveWorkerCount;
        // For example, 2 sessions and 1 worker give "2 agent sessions and 1 background worker are
        // still working."; 1 session alone gives "1 agent session is still working."
        var noun = work.BusySessionCount == 0 ? workers : work.ActiveWorkerCount == 0 ? sessions : sessions + " and " + workers;
        return noun + " " + (total == 1 ? "is" : "are") + " still working.";
    }

    private static string Count(int count, string one, string many) =>
        string.Create(CultureInfo.InvariantCulture, $"{count} {(count == 1 ? one : many)}");

    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 s reads "2 seconds".
    /// </summary>
    private static string Seconds(TimeSpan duration) => Count((int)Math.Round(duration.TotalSeconds), "second", "seconds");

    /// <summary>
    /// Returns zero instead of a negative span when end is not after start.
    /// </summary>
    private static TimeSpan Elapsed(long start, long end) => end > start ? Stopwatch.GetElapsedTime(start, end) : TimeSpan.Zero;

    /// <summary>
    /// Converts to Stopwatch units for comparison with clock values; 2 s at a frequency of 10 000
    /// 000 per second is 20 000 000.
    /// </summary>
    private static long Ticks(TimeSpan duration) => (long)(duration.TotalSeconds * Stopwatch.Frequency);

    private enum Phase
    {
        Watching,
        Stuck,
        Asking,
        Waiting,
        Deferred,
        Exited
    }

    /// <summary>
    /// Holds one hang from BeginUiHang until Recover, a modal, a cancelled banner or Exit,
    /// including its pending dialog and deferred work wait.
    /// </summary>
    private sealed class Episode(HangKind kind, long since, string? workItem, PluginWorkOwner? owner, IReadOnlyList<string> evidence, TimeSpan keepWaitingDelay)
    {
        /// <summary>
        /// The source behind the current dialog's token, replaced by NewQuestionToken and cleared
        /// by CancelQuestion.
        /// </summary>
        private CancellationTokenSource? questionCancel;

        internal HangKind Kind { get; } = kind;
        internal long Since { get; } = since;
        internal string? WorkItem { get; } = workItem;
        internal PluginWorkOwner? Owner { get; } = owner;
        internal IReadOnlyList<string> Evidence { get; } = evidence;
        internal TimeSpan KeepWaitingDelay { get; set; } = keepWaitingDelay;
        internal long NextAskAt { get; set; }
        internal long NextReaskAt { get; set; }
        internal Task<string?>? Question { get; set; }
        internal Task? WorkStop { get; set; }
        internal CancellationTokenSource? Waiting { get; set; }

        internal CancellationToken NewQuestionToken(CancellationToken stopping)
        {
            CancelQuestion();
            questionCancel = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            return questionCancel.Token;
        }

        internal void CancelQuestion()
        {
            // The swap ensures each source is cancelled and disposed once, even when
            // CancelQuestion is called repeatedly.
            var cancel = Interlocked.Exchange(ref questionCancel, null);
            if (cancel is null)
            {
                return;
            }
            cancel.Cancel();
            cancel.Dispose();
        }
    }
}
