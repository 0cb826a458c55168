/*
 * Keeps a small JSON marker per application run so the next start can tell whether the previous
 * process finished orderly shutdown, was forced to exit or is still alive. It logs that finding
 * and lists possible native crash reports for the previous process. The constructor reads the
 * previous marker before replacing it with the current run's marker. Complete and RecordForcedExit
 * later rewrite that same marker through WriteState, which writes a temporary file and then moves
 * it over the marker. Exception hooks and Serilog's internal error log are set up on construction
 * and undone in Dispose.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;
using Serilog.Core;
using Serilog.Formatting.Compact;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>Records process lifetime and exposes forensic run evidence without raw payloads.</summary>
internal sealed class ApplicationRunDiagnostics : IDisposable, IApplicationRunRecords
{
    /// <summary>
    /// Limits how many crash report paths from the previous run are kept, logged and handed to the
    /// catalog.
    /// </summary>
    const int MaxCandidates = 10;
    readonly ILogger logger;
    readonly ICrashReports crashReports;
    readonly CrashReportCatalog catalog;
    readonly string directory;
    readonly string stateFile;
    readonly RunState current;
    readonly RunState? previous;
    readonly TextWriter selfLog;
    /// <summary>
    /// Set by Complete, so Dispose warns only when Complete was never called.
    /// </summary>
    bool completed;
    bool disposed;

    /// <summary>Candidate native evidence from the previous process start window.</summary>
    IReadOnlyList<string> crashCandidates = [];

    /// <summary>Evidence explaining why the previous process did not complete orderly shutdown.</summary>
    internal IReadOnlyList<string> PreviousRunEvidence { get; private set; } = [];

    /// <summary>Builds the durable application and plugin-diagnostics sinks.</summary>
    internal static Logger CreateLogger(
        string logDirectory,
        Guid runId,
        LoggingLevelSwitch eventLogLevel,
        ApplicationDiagnosticLevel applicationLevel,
        PluginLogBuffer? pluginLogs = null)
    {
        // The plugin event configuration is applied first, then the optional plugin buffer sink,
        // then the application level switch. Microsoft sources stay at Warning whatever the switch
        // says. Every event carries the run id and pid, so lines from different runs in one rolled
        // file can be told apart.
        LoggerConfiguration configuration = PluginEventLogging.Configure(new LoggerConfiguration(),
            eventLogLevel);
        if (pluginLogs is not null) configuration = configuration.WriteTo.Sink(pluginLogs);
        return configuration.MinimumLevel.ControlledBy(applicationLevel.Switch)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .Enrich.WithProperty("ApplicationRunId", runId)
            .Enrich.WithProperty("ProcessId", Environment.ProcessId)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: CultureInfo.InvariantCulture)
            .WriteTo.File(new RenderedCompactJsonFormatter(), Path.Combine(logDirectory, "agent-ds-.log"),
                fileSizeLimitBytes: 10 * 1024 * 1024, rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true, retainedFileCountLimit: 14,
                retainedFileTimeLimit: TimeSpan.FromDays(2)).CreateLogger();
    }

    internal ApplicationRunDiagnostics(string directory, Guid runId, ILogger logger, ICrashReports crashReports)
    {
        this.logger = logger;
        this.crashReports = crashReports;
        this.directory = directory;
        stateFile = Path.Combine(directory, "application-run.json");
        using Process process = Process.GetCurrentProcess();
        // Stored in UTC so a later start can compare it with a live process's start time, which is
        // also converted to UTC.
        current = new(runId, Environment.ProcessId, process.StartTime.ToUniversalTime(), process.ProcessName, false);
        string selfLogPath = Path.Combine(directory, "logging-errors.log");
        try
        {
            Directory.CreateDirectory(directory);
            // A self-log over 1 MiB is moved to a .previous file, replacing any earlier one, so at
            // most two generations exist.
            if (File.Exists(selfLogPath) && new FileInfo(selfLogPath).Length > 1024 * 1024)
                File.Move(selfLogPath, $"{selfLogPath}.previous", overwrite: true);
            // Synchronized with AutoFlush because Serilog's self-log can be written from any
            // thread, and lines must reach disk before a crash.
            selfLog = TextWriter.Synchronized(new StreamWriter(selfLogPath, append: true) { AutoFlush = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Dispose checks for this exact reference so the shared error stream is never closed.
            selfLog = Console.Error;
            logger.Warning("Logging fallback file unavailable: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
        }
        Serilog.Debugging.SelfLog.Enable(selfLog);
        try
        {
            // A marker that deserializes to null is skipped like a missing one.
            if (File.Exists(stateFile) &&
                JsonSerializer.Deserialize<RunState>(File.ReadAllText(stateFile)) is { } previous)
            {
                this.previous = previous;
                bool samePid;
                try
                {
                    using Process owner = Process.GetProcessById(previous.ProcessId);
                    // A pid can be reused after its process exits, so the start time must also
                    // match to prove it is the same process. GetProcessById throws
                    // ArgumentException when no process has the id, and that counts as not
                    // running.
                    samePid = owner.StartTime.ToUniversalTime() == previous.StartedUtc;
                }
                catch (ArgumentException) { samePid = false; }
                // A matching live process that is not completed is still running, for example when
                // another instance is open. A matching live process marked completed logs nothing.
                // Any other case means the previous run has ended.
                if (samePid && !previous.Completed)
                    logger.Information("Previous application run {PreviousRunId} pid {PreviousProcessId} is still running",
                        previous.RunId, previous.ProcessId);
                else if (!samePid)
                {
                    if (!previous.Completed)
                        logger.Warning("Previous application run {PreviousRunId} pid {PreviousProcessId} started {PreviousStart} has no orderly shutdown completion. Inspect its last operation markers; this does not identify a culprit",
                            previous.RunId, previous.ProcessId, previous.StartedUtc);
                    // Only an incomplete run whose exit reason is the hang reason produces a
                    // restart notice.
                    if (!previous.Completed && previous.ExitReason == UiHangExitReason)
                        PreviousRunNotice = DescribeHang(previous);
                    // Runs for every ended previous run, including ones that completed orderly
                    // shutdown.
                    ReportNativeCrashes(previous);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or Win32Exception)
        {
            logger.Warning("Previous-run evidence could not be read: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
        }
        // Must come after the previous marker is read, because it overwrites the same file.
        WriteState(current);
        // Built after ReportNativeCrashes, so the catalog sees this start's candidates.
        catalog = new CrashReportCatalog(crashReports, crashCandidates);
        AppDomain.CurrentDomain.UnhandledException += Unhandled;
        TaskScheduler.UnobservedTaskException += Unobserved;
        logger.Information(
            "Application run {RunId} started; pid {Pid}, version {Version}, runtime {Runtime}, OS {OS}, logs {LogDirectory}",
            runId, Environment.ProcessId, ApplicationVersion.Describe(typeof(Program).Assembly),
            Environment.Version.ToString(), Environment.OSVersion.ToString(), directory);
    }

    void ReportNativeCrashes(RunState previous)
    {
        // Keeps the first ten paths in the order Find yields them.
        crashCandidates = [.. crashReports.Find(previous.ProcessName, previous.StartedUtc).Take(MaxCandidates).Select(file => file.Path)];
        foreach (string crash in crashCandidates)
            logger.Warning("Possible native crash report for previous run {PreviousRunId}: {CrashReport}",
                previous.RunId, crash);
    }

    public string LogDirectory => directory;

    public ApplicationRunsDiagnostic Read() =>
        new(Describe(current), previous is null ? null : Describe(previous), crashCandidates);

    public CrashReportList ReadCrashReports() => catalog.List();

    public CrashReportPage ReadCrashReport(string path, int maxBytes, string? cursor) =>
        catalog.Read(path, maxBytes, cursor);

    static ApplicationRunDiagnostic Describe(RunState state) =>
        new(state.RunId, state.ProcessId,
            new DateTimeOffset(state.StartedUtc.Kind is DateTimeKind.Local
                ? state.StartedUtc.ToUniversalTime()
                : DateTime.SpecifyKind(state.StartedUtc, DateTimeKind.Utc)),
            state.Completed, state.ExitReason, state.AttributedPlugin, state.Evidence ?? []);

    void WriteState(RunState state)
    {
        // The run id in the temporary name keeps two instances from writing the same pending file.
        // Writing in full first means a failed write leaves the old marker intact.
        string pending = $"{stateFile}.{current.RunId:N}.tmp";
        try
        {
            File.WriteAllText(pending, JsonSerializer.Serialize(state));
            File.Move(pending, stateFile, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Error("Application run marker could not be saved: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
        }
        finally
        {
            try
            {
                // Removes the temporary file left behind when the write or the move failed.
                if (File.Exists(pending)) File.Delete(pending);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.Warning("Pending run marker could not be removed: {ErrorDetails}", LiveDiagnostics.ExceptionText(exception));
            }
        }
    }

    internal void Complete(IReadOnlyList<AbandonedPluginGeneration> abandoned)
    {
        ArgumentNullException.ThrowIfNull(abandoned);
        foreach (AbandonedPluginGeneration plugin in abandoned)
            logger.Error("Application run {RunId} quit without stopping plugin {PluginId} {PluginVersion} generation {GenerationId}; it missed its retirement deadline in {RetirementPhase}",
                current.RunId, plugin.PluginId, plugin.Version, plugin.GenerationId, plugin.Phase);
        logger.Information("Application run {RunId} orderly shutdown completed", current.RunId);
        try
        {
            // Completion is written only if the marker still names this run, so a marker written
            // since by another instance is left alone.
            RunState? saved = JsonSerializer.Deserialize<RunState>(File.ReadAllText(stateFile));
            if (saved?.RunId == current.RunId)
                WriteState(current with
                {
                    Completed = true,
                    AbandonedPlugins = abandoned.Count is 0 ? null : abandoned.ToArray(),
                });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.Error("Application run completion marker could not be saved: {ErrorDetails}",
                LiveDiagnostics.ExceptionText(exception));
        }
        // Set even when the marker could not be saved, because shutdown itself did complete.
        completed = true;
    }

    internal void RecordForcedExit(string exitReason)
    {
        // Records no attributed plugin and no evidence.
        RecordForcedExit(exitReason, null, []);
    }

    internal void RecordForcedExit(string exitReason, string? attributedPlugin, IReadOnlyList<string> evidence)
    {
        ArgumentException.ThrowIfNullOrEmpty(exitReason);
        ArgumentNullException.ThrowIfNull(evidence);
        logger.Error("Application run {RunId} exits without orderly shutdown: {ExitReason}; plugin {AttributedPlugin}; evidence {Evidence}",
            current.RunId, exitReason, attributedPlugin ?? "none", evidence);
        // Completed stays false so the next start treats this run as ended without orderly
        // shutdown. Unlike Complete, this overwrites the marker without checking which run it
        // names.
        WriteState(current with
        {
            Completed = false,
            ExitReason = exitReason,
            AttributedPlugin = attributedPlugin,
            Evidence = evidence.Count is 0 ? null : evidence.ToArray(),
        });
    }

    internal const string UiHangExitReason = "UiHang";

    internal ToastNotification? PreviousRunNotice { get; }

    ToastNotification DescribeHang(RunState previous)
    {
        logger.Warning("Previous application run {PreviousRunId} stopped responding; plugin {AttributedPlugin}; evidence {Evidence}",
            previous.RunId, previous.AttributedPlugin ?? "none", previous.Evidence ?? []);
        // Only the hang path fills this list; other previous outcomes leave it empty.
        PreviousRunEvidence = previous.Evidence ?? [];
        string plugin = previous.AttributedPlugin is { } attributed
            ? $"It was running the plugin {attributed}." : "No plugin was identified as the cause.";
        string evidence = previous.Evidence is { Length: > 0 } traces
            ? $"Saved evidence: {string.Join(", ", traces)}" : $"Its log is in {Path.GetDirectoryName(stateFile)}";
        return new("The previous run stopped responding", $"Taldenix restarted it. {plugin} {evidence}");
    }

    internal void Unhandled(object sender, UnhandledExceptionEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        logger.Fatal("Unhandled process exception; terminating {Terminating}: {Shape}", args.IsTerminating,
            args.ExceptionObject is Exception exception ? ExceptionLogText.Shape(exception) : "Non-exception failure");
        // When the runtime is about to end the process, the global Serilog logger is flushed so
        // buffered events are not lost.
        if (args.IsTerminating) Serilog.Log.CloseAndFlush();
    }

    internal void Unobserved(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        logger.Error("Unobserved task failure: {Shape}", ExceptionLogText.Shape(args.Exception));
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the event handlers are removed and the self-log is closed
        // once.
        if (disposed) return;
        disposed = true;
        AppDomain.CurrentDomain.UnhandledException -= Unhandled;
        TaskScheduler.UnobservedTaskException -= Unobserved;
        if (!completed)
            logger.Warning("Application run {RunId} ended without completing orderly shutdown", current.RunId);
        Serilog.Debugging.SelfLog.Disable();
        // The stderr fallback is shared, not owned, so only the file writer is closed.
        if (!ReferenceEquals(selfLog, Console.Error)) selfLog.Dispose();
    }

    /// <summary>
    /// The positional values are fixed at start. The init properties are filled only through `with`
    /// copies in Complete and RecordForcedExit.
    /// </summary>
    sealed record RunState(
        Guid RunId,
        int ProcessId,
        DateTime StartedUtc,
        string ProcessName,
        bool Completed)
    {
        public AbandonedPluginGeneration[]? AbandonedPlugins { get; init; }

        public string? ExitReason { get; init; }

        public string? AttributedPlugin { get; init; }

        public string[]? Evidence { get; init; }
    }
}
