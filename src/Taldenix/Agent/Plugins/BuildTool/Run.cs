/*
 * Holds the live state of one build run behind a single lock, and renders it as a snapshot or as
 * JSON. The state covers per-phase step outcomes, a byte-bounded tail of output lines,
 * diagnostics, test and report state, and install receipts. A run starts as "running". RequestStop
 * records the first stop reason and cancels the shared token, and it is called when the retiring
 * token fires or when the timeout set by StartTimeout expires. Complete moves the run to its final
 * state once. Ended and Completion are signals for awaiting code, and Released sets both and then
 * disposes the token sources.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

using System.Text.Json;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed class BuildRun : IDisposable
{
    /// <summary>
    /// The tail keeps at most this many UTF-8 bytes of formatted output, which is 256 KiB.
    /// </summary>
    private const int TailBytes = 262_144;
    /// <summary>
    /// Guards every mutable field below, which is why even the simple getters take the lock.
    /// </summary>
    private readonly object gate = new();
    private readonly RunDiagnostics diagnostics = new();
    private readonly List<StepOutcome> steps;
    private readonly CancellationTokenSource cancellation;
    private readonly Queue<string> tail = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Ended does not run inline inside the
    /// MarkEnded or Released caller.
    /// </summary>
    private readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? timeoutSource;
    private CancellationTokenRegistration retirement;
    private CancellationTokenRegistration timeoutRegistration;
    private int tailSize;
    private bool tailTruncated;
    private DateTimeOffset lastNotification;
    private string state = "running";
    private string reportState;
    private string? note;
    private string? stopReason;
    private HostUpgradeReceipt? hostUpgrade;
    private PluginInstallReceipt? pluginInstall;
    private TestOutcome tests = TestOutcome.None;
    private string logState = "partial";
    /// <summary>
    /// Stays true unless Complete passes false.
    /// </summary>
    private bool settled = true;
    private bool logFailed;

    public BuildRun(
        Guid id,
        BuildRunRecipe recipe,
        Guid projectId,
        ConversationOwner owner,
        Guid sessionId,
        string workspace,
        ConversationCommandSource caller,
        BuildRunStore store,
        TimeSpan timeout,
        RunRequest request,
        CancellationToken retiring)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(request);
        Id = id;
        Recipe = recipe;
        ProjectId = projectId;
        Owner = owner;
        SessionId = sessionId;
        Workspace = workspace;
        Caller = caller;
        Store = store;
        Timeout = timeout;
        Request = request;
        // With tests requested the report counts as "missing" until Tests supplies a state;
        // otherwise no report is expected.
        reportState = request.Tests ? "missing" : "not-applicable";
        // Creates one outcome per recipe phase, with an index equal to the phase position and
        // every outcome starting as pending.
        steps = recipe.Phases.Select((phase, index) => new StepOutcome(index, phase, null, "pending", null)).ToList();
        cancellation = new CancellationTokenSource();
        // This must come after the token source is created: if retiring is already cancelled,
        // Register runs RequestStop at once, and that call cancels this source.
        retirement = retiring.Register(() => RequestStop("the plugin is stopping"));
    }

    public Guid Id { get; }
    public BuildRunRecipe Recipe { get; }
    public Guid ProjectId { get; }
    public ConversationOwner Owner { get; }
    public Guid SessionId { get; }
    public string Workspace { get; }
    public ConversationCommandSource Caller { get; }
    public BuildRunStore Store { get; }
    public TimeSpan Timeout { get; }
    public RunRequest Request { get; }
    public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
    public long AdmissionSequence { get; set; }
    public CancellationToken Cancellation => cancellation.Token;
    public Task Ended => ended.Task;
    public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool IsRunning { get { lock (gate) return state == "running"; } }
    public bool Settled { get { lock (gate) return settled; } }
    public string? StopReason { get { lock (gate) return stopReason; } }

    public IDisposable LogScope(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        return logger.BeginScope(DiagnosticLogProperties.For(Owner, Workspace))!;
    }

    public BuildRunSnapshot Snapshot
    {
        get
        {
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                // Steps whose index lies beyond Recipe.Steps are install phases. They are
                // described by the package or bundle path and carry no exit code. The final flag
                // reports a stop as pending only while a reason is recorded and the run is still
                // running.
                return new(
                    Id, AdmissionSequence, Request.Target, state, Owner, SessionId, Workspace, Started,
                    (long)(now - Started).TotalMilliseconds,
                    [.. steps.Select(step => step.Index >= Recipe.Steps.Count
                        ? new StepSnapshot(
                            step.Index,
                            Recipe.Purpose == "plugin-install"
                                ? $"plugin install {Recipe.PluginPackagePath}"
                                : $"host install {Recipe.HostBundlePath}",
                            Workspace,
                            step.State,
                            null,
                            step.DurationMs)
                        : new StepSnapshot(
                            step.Index,
                            SystemLines.Render(Recipe.Steps[step.Index].Argv),
                            Recipe.Steps[step.Index].WorkingDirectory,
                            step.State,
                            step.ExitCode,
                            step.DurationMs))],
                    diagnostics.Selected,
                    diagnostics.ErrorCount,
                    diagnostics.WarningCount,
                    string.Concat(tail),
                    tailTruncated,
                    note,
                    stopReason is not null && state == "running",
                    Store.OutputPath(Id));
            }
        }
    }

    public JsonObject RunData()
    {
        lock (gate)
        {
            // The steps are copied into a new list, so the JSON is built from a fixed copy of the
            // list and not from the live one.
            return global::Taldenix.Agent.Plugins.BuildTool.RunData.ToJson(new RunFacts(
                Id, state, Workspace, Request.Target,
                Request.Configuration, Request.Selection,
                [.. steps], diagnostics.Selected,
                tests, logState, reportState)
            { HostUpgrade = hostUpgrade, PluginInstall = pluginInstall });
        }
    }

    public void StartTimeout()
    {
        lock (gate)
        {
            // Repeated calls keep the first timer rather than restarting it.
            if (timeoutSource is not null) return;
            timeoutSource = new CancellationTokenSource(Timeout);
            // The stop reason carries the limit in invariant digits; a 30-second timeout reads
            // "timeoutMs of 30000".
            timeoutRegistration = timeoutSource.Token.Register(() =>
                RequestStop(string.Create(CultureInfo.InvariantCulture,
                    $"the run passed its timeoutMs of {(long)Timeout.TotalMilliseconds}")));
        }
    }

    /// <summary>
    /// The registration is disposed outside the lock. Its Dispose can wait for a running callback,
    /// and that callback (RequestStop) takes the same lock.
    /// </summary>
    public void StopTimeout()
    {
        CancellationTokenSource? source;
        lock (gate)
        {
            source = timeoutSource;
            timeoutSource = null;
        }
        timeoutRegistration.Dispose();
        timeoutRegistration = default;
        source?.Dispose();
    }

    public bool RequestStop(string reason)
    {
        lock (gate)
        {
            // Only the first reason is kept. The call returns false once the run has finished or a
            // stop is already under way.
            if (state != "running" || stopReason is not null) return false;
            stopReason = reason;
        }
        // Cancel runs token callbacks synchronously, so it is called after the lock is released.
        // After Released has disposed the source, the recorded reason remains but the call reports
        // false.
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { return false; }
        return true;
    }

    public void Begin(int index) { lock (gate) steps[index] = steps[index] with { State = "running" }; }
    public void Finish(StepOutcome outcome) { ArgumentNullException.ThrowIfNull(outcome); lock (gate) steps[outcome.Index] = outcome; }
    public void Output(string channel, string line)
    {
        // Stdout lines are stored bare and other channels get a prefix: channel "stderr" with line
        // "x" becomes "[stderr] x\n".
        var formatted = channel == "stdout" ? line + "\n" : $"[{channel}] {line}\n";
        var size = Encoding.UTF8.GetByteCount(formatted);
        lock (gate)
        {
            tail.Enqueue(formatted);
            tailSize += size;
            // Whole lines are evicted, oldest first, until the total fits. A single line larger
            // than TailBytes evicts itself too and leaves the tail empty but marked truncated.
            while (tailSize > TailBytes && tail.Count > 0)
            {
                tailSize -= Encoding.UTF8.GetByteCount(tail.Dequeue());
                tailTruncated = true;
            }
        }
    }
    public bool Diagnostic(BuildError error) { lock (gate) return diagnostics.Add(error); }
    public MissingPrerequisite? Prerequisite { get { lock (gate) return diagnostics.Prerequisite; } }
    public HostUpgradeReceipt? HostUpgrade { get { lock (gate) return hostUpgrade; } }
    public void Queued(HostUpgradeReceipt receipt) { ArgumentNullException.ThrowIfNull(receipt); lock (gate) hostUpgrade = receipt; }
    public PluginInstallReceipt? PluginInstall { get { lock (gate) return pluginInstall; } }
    public void PluginInstalled(PluginInstallReceipt receipt) { ArgumentNullException.ThrowIfNull(receipt); lock (gate) pluginInstall = receipt; }
    public void Tests(TestOutcome outcome, string report) { lock (gate) { tests = outcome; reportState = report; } }
    public void Complete(string outcome, string reason, bool settled, bool logComplete = false)
    {
        lock (gate)
        {
            // Only the first call takes effect; later outcomes and reasons are ignored.
            if (state != "running") return;
            state = outcome;
            note = reason;
            this.settled = settled;
            // The log becomes "complete" only when the caller asks and LogFailed was never called;
            // otherwise it stays "partial".
            if (logComplete && !logFailed) logState = "complete";
            // Steps that never started are shown as skipped; a step still marked running keeps
            // that state.
            for (var index = 0; index < steps.Count; index++)
                if (steps[index].State == "pending") steps[index] = steps[index] with { State = "skipped" };
        }
    }
    public void MarkEnded() => ended.TrySetResult();
    public void LogFailed() { lock (gate) logFailed = true; }
    public bool ShouldNotify()
    {
        lock (gate)
        {
            // Allows at most one notification per 100 ms. Because lastNotification starts at its
            // default value, the first call returns true.
            if ((DateTimeOffset.UtcNow - lastNotification).TotalMilliseconds < 100) return false;
            lastNotification = DateTimeOffset.UtcNow;
            return true;
        }
    }
    /// <summary>
    /// Both signals are set before disposal, so anything awaiting Ended or Completion is released
    /// even when the run never reached MarkEnded.
    /// </summary>
    public void Released() { ended.TrySetResult(); Completion.TrySetResult(); Dispose(); }
    /// <summary>
    /// Uses the same pattern as StopTimeout and is harmless after it, since disposing a default
    /// registration and a null source does nothing.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? source;
        lock (gate) { source = timeoutSource; timeoutSource = null; }
        timeoutRegistration.Dispose();
        retirement.Dispose();
        source?.Dispose();
        cancellation.Dispose();
    }
}

/// <summary>
/// One command of a recipe: its argument vector, which Snapshot renders for display, the directory
/// it runs in, and an optional feed credential.
/// </summary>
internal sealed record BuildRunStep(
    IReadOnlyList<string> Argv,
    string WorkingDirectory,
    string? PackageFeedCredential);

internal sealed record BuildRunBaseline(string OwnerKind, string Branch);
