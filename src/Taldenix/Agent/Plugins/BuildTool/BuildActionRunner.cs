using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>Performs a build run's ordered steps and terminal host action.</summary>
/// <remarks>
/// A step that names a package feed receives a credential read from the operator's `gh` sign-in, and every step
/// receives the baseline's owner kind and branch alongside the recipe's own values.
/// </remarks>
internal sealed partial class BuildActionRunner(
    BuildRunCoordinator coordinator,
    IProcessAccess processes,
    IFileAccess files,
    IHostUpgrades hostUpgrades,
    IHostAdministration administration,
    ISessionManager sessions,
    ILogger? logger = null)
{
    /// <summary>How long a stop waits for a run before forcing it.</summary>
    static readonly TimeSpan StopWait = TimeSpan.FromSeconds(5);

    /// <summary>The environment every step carries: English diagnostics whether the machine's locale is or not.</summary>
    /// <remarks>
    /// English diagnostics keep the classifier's output recognisable on any machine.
    /// </remarks>
    static readonly IReadOnlyDictionary<string, string?> Environment = new Dictionary<string, string?>
    {
        ["DOTNET_CLI_UI_LANGUAGE"] = "en-US",
        ["VSLANG"] = "1033",
    };

    /// <summary>The missing prerequisite a run halts on when the operator has not signed in to GitHub.</summary>
    static readonly MissingPrerequisite GitHubSignIn = new(
        "gh",
        "GitHub sign-in is missing; run gh auth login");

    /// <summary>The variable NuGet reads a credential for one feed from.</summary>
    const string FeedCredentialPrefix = "NuGetPackageSourceCredentials_";

    /// <summary>
    /// Runs the recipe's steps in order, then its terminal host action if the steps succeed, leaving the run ended
    /// and recorded why.
    /// </summary>
    public async Task RunAsync(BuildRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        run.StartTimeout();
        var token = run.Cancellation;
        using var log = RunLog.Open(run);
        string state;
        string? note = null;
        var settled = true;

        try
        {
            state = "succeeded";
            // Every step's executable is resolved up front, so a missing tool fails the run before
            // any step has run.
            if (FirstMissing(run.Recipe, run.Workspace, null) is { } missing)
            {
                run.Diagnostic(RunDiagnostics.Missing(missing.Index, missing.Prerequisite));
                await log.SystemAsync(missing.Index, SystemLines.Missing(missing.Prerequisite)).ConfigureAwait(false);
                state = "failed";
            }
            else
                for (var index = 0; index < run.Recipe.Steps.Count; index++)
                {
                    if (token.IsCancellationRequested)
                    {
                        state = "cancelled";
                        break;
                    }

                    var (outcome, stepSettled, stepNote) = await RunStepAsync(run, index, log, token).ConfigureAwait(false);
                    // `settled` only ever falls. One step whose process end could not be observed
                    // makes the whole run unsettled.
                    settled &= stepSettled;
                    if (outcome.State != "succeeded")
                    {
                        state = outcome.State;
                        note = stepNote;
                        break;
                    }
                }

            // The terminal action runs only when every step succeeded. The token is checked again
            // because the step loop only checks it before each step.
            if (state == "succeeded" && run.Recipe.Purpose == "host-install")
                state = token.IsCancellationRequested
                    ? "cancelled"
                    : await HostInstallAsync(run, log, token).ConfigureAwait(false);
            else if (state == "succeeded" && run.Recipe.Purpose == "plugin-install")
                state = token.IsCancellationRequested
                    ? "cancelled"
                    : await PluginInstallAsync(run, log, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            state = "cancelled";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            state = "failed";
            note = exception.Message;
        }

        // A step's own note takes precedence. The stop reason is used only when no step supplied
        // one.
        if (state == "cancelled" && note is null)
            note = $"The run was stopped: {run.StopReason ?? "it was cancelled"}.";

        // The ended line must be written before the log is closed, since nothing can be appended
        // afterwards.
        await log.SystemAsync(-1, SystemLines.RunEnded(state)).ConfigureAwait(false);
        var logCollected = await log.CloseAsync().ConfigureAwait(false);
        // This gets the accumulated settled flag and whether the log was collected, which the
        // summary's run data is then built from.
        run.Complete(state, note, settled, logCollected);
        var summarized = false;
        try
        {
            // This uses CancellationToken.None so the summary is still written after a stop or
            // timeout has cancelled the run's token.
            await run.Store.WriteSummaryAsync(run.Id, new BuildRunSummary(
                    run.Id,
                    state,
                    DateTimeOffset.UtcNow,
                    run.RunData()),
                CancellationToken.None).ConfigureAwait(false);
            summarized = true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (logger is not null)
                using (run.LogScope(logger))
                    SummaryFailed(logger, run.Id, exception.Message, exception);
        }

        // The run is marked ended and handed back to the coordinator before any acknowledgement or
        // release, so those calls see a finished run.
        run.MarkEnded();
        coordinator.Finish(run, settled);
        // Acknowledging lets the host restart. It is done only once the summary is stored and
        // every process's end was observed, so a restart never cuts off an unrecorded run or a
        // step that may still be running.
        if (run.HostUpgrade is { } receipt && summarized && settled)
            await AcknowledgeAsync(run, receipt).ConfigureAwait(false);
        // Only a receipt in the Installed state is released. A failed or cancelled install has
        // nothing to release here.
        if (run.PluginInstall is { State: PluginInstallState.Installed } pluginReceipt)
            await ReleaseAsync(run, pluginReceipt).ConfigureAwait(false);
    }

    /// <summary>Queues the bundle this run produced with the host.</summary>
    /// <remarks>
    /// The run's timeout is stopped first, since the install waits for the operator to confirm it.
    /// </remarks>
    async Task<string> HostInstallAsync(BuildRun run, RunLog log, CancellationToken token)
    {
        // The terminal action is recorded as one extra step after the last command. For a
        // three-step recipe it takes index 3.
        var index = run.Recipe.Steps.Count;
        var bundle = Path.GetFullPath(Path.Combine(run.Workspace, run.Recipe.HostBundlePath!));
        // The timeout is stopped before queueing because the host waits for the operator to
        // confirm. A timeout there would cancel an install the operator is still deciding on.
        run.StopTimeout();
        run.Begin(index);
        coordinator.Publish(run);
        await log.SystemAsync(index, SystemLines.HostInstallStarted(index, bundle)).ConfigureAwait(false);
        await log.SystemAsync(index, SystemLines.HostInstall(
            "the run's timeout no longer applies: this install waits for you to confirm it")).ConfigureAwait(false);

        var clock = Stopwatch.StartNew();
        string state;
        try
        {
            await log.SystemAsync(index, SystemLines.HostInstall($"queueing {bundle}")).ConfigureAwait(false);
            var receipt = await hostUpgrades.QueueAsync(run.Caller, new HostUpgradeRequest(bundle), token).ConfigureAwait(false);
            // The receipt is stored on the run here. RunAsync later acknowledges it once the
            // summary is written.
            run.Queued(receipt);
            await log.SystemAsync(index, SystemLines.HostInstall(
                $"queued upgrade {receipt.Id:D} for {receipt.Version} ({receipt.Build}): {receipt.State}")).ConfigureAwait(false);
            state = "succeeded";
        }
        catch (HostUpgradeException exception)
        {
            run.Diagnostic(new BuildError(
                index,
                exception.Error.Message,
                HostUpgradeKinds.For(exception.Error.Kind).Code,
                null,
                null,
                null,
                "error"));
            await log.SystemAsync(index, SystemLines.HostInstall(exception.Error.Message)).ConfigureAwait(false);
            state = "failed";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            await log.SystemAsync(index, SystemLines.StopRequested(run.StopReason ?? "cancelled")).ConfigureAwait(false);
            state = "cancelled";
        }

        clock.Stop();
        var outcome = new StepOutcome(index, "host-install", null, state, clock.ElapsedMilliseconds);
        run.Finish(outcome);
        coordinator.Publish(run);
        await log.SystemAsync(index, SystemLines.Ended(outcome)).ConfigureAwait(false);
        return state;
    }

    /// <summary>Hands the prepared plugin package to the host to install and waits for its answer.</summary>
    async Task<string> PluginInstallAsync(BuildRun run, RunLog log, CancellationToken token)
    {
        // This uses the same index convention as the host install: the action follows the last
        // command step.
        var index = run.Recipe.Steps.Count;
        var package = Path.GetFullPath(Path.Combine(run.Workspace, run.Recipe.PluginPackagePath!));
        run.Begin(index);
        coordinator.Publish(run);
        await log.SystemAsync(index, SystemLines.PluginInstallStarted(index, package)).ConfigureAwait(false);
        var clock = Stopwatch.StartNew();
        string state;
        try
        {
            var receipt = await administration.InstallPluginAsync(
                run.Caller,
                new PluginInstallRequest(package),
                token).ConfigureAwait(false);
            run.PluginInstalled(receipt);
            await log.SystemAsync(index, SystemLines.PluginInstall(receipt.Message)).ConfigureAwait(false);
            // Only Failed and Refused count as failure. The diagnostic code is the camel-cased
            // state, so Refused gives "plugin-install-refused".
            if (receipt.State is PluginInstallState.Failed or PluginInstallState.Refused)
            {
                run.Diagnostic(new BuildError(index, receipt.Message,
                    $"plugin-install-{JsonNamingPolicy.CamelCase.ConvertName(receipt.State.ToString())}",
                    null, null, null, "error"));
                state = "failed";
            }
            else state = "succeeded";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            await log.SystemAsync(index, SystemLines.StopRequested(run.StopReason ?? "cancelled"))
                .ConfigureAwait(false);
            state = "cancelled";
        }
        clock.Stop();
        var outcome = new StepOutcome(index, "plugin-install", null, state, clock.ElapsedMilliseconds);
        run.Finish(outcome);
        coordinator.Publish(run);
        await log.SystemAsync(index, SystemLines.Ended(outcome)).ConfigureAwait(false);
        return state;
    }

    async Task ReleaseAsync(BuildRun run, PluginInstallReceipt receipt)
    {
        try
        {
            await administration.ReleasePluginInstallAsync(run.Caller, receipt.Id, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HostUpgradeException or OperationCanceledException
            or ObjectDisposedException or InvalidOperationException or IOException)
        {
            if (logger is not null)
                using (run.LogScope(logger))
                    ReleaseFailed(logger, run.Id, receipt.Id, exception.Message, exception);
        }
    }

    /// <summary>Tells the host the run's bundle handshake passed, so it restarts.</summary>
    /// <remarks>
    /// A failure here is logged, not reported back, because the run is already over.
    /// </remarks>
    async Task AcknowledgeAsync(BuildRun run, HostUpgradeReceipt receipt)
    {
        try
        {
            await hostUpgrades.AcknowledgeReadyAsync(run.Caller, receipt.Id, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HostUpgradeException or OperationCanceledException
            or ObjectDisposedException or InvalidOperationException or IOException)
        {
            if (logger is not null)
                using (run.LogScope(logger))
                    AcknowledgeFailed(logger, run.Id, receipt.Id, exception.Message, exception);
        }
    }

    /// <summary>Runs one step, classifying the lines it writes into the run's structured history as they arrive.</summary>
    async Task<(StepOutcome Outcome, bool Settled, string? Note)> RunStepAsync(
        BuildRun run,
        int index,
        RunLog log,
        CancellationToken token)
    {
        var step = run.Recipe.Steps[index];
        run.Begin(index);
        coordinator.Publish(run);
        await log.SystemAsync(index, SystemLines.Started(index, step.Argv)).ConfigureAwait(false);

        var clock = Stopwatch.StartNew();
        var process = await ExecuteAsync(run, index, step, log, token).ConfigureAwait(false);
        clock.Stop();
        var state = process.State;

        // The test report is kept and read even when the step failed, so failing tests still show
        // up in the run's history.
        if (run.Request.Tests)
        {
            await run.Store.KeepReportAsync(run.Id, CancellationToken.None).ConfigureAwait(false);
            var report = TrxReader.Read(run.Store.ReportsDirectory(run.Id));
            var tests = TestOutcome.From(report, process.NoTestsMatched);
            run.Tests(tests, BuildRunStore.ReportState(report));
            // Test results can only downgrade a successful step. A failed or cancelled step keeps
            // its own state.
            if (state == "succeeded")
                state = RunOutcome.TestState(tests);
        }

        var outcome = new StepOutcome(index, "command", process.ExitCode, state, clock.ElapsedMilliseconds);
        run.Finish(outcome);
        coordinator.Publish(run);
        await log.SystemAsync(index, SystemLines.Ended(outcome)).ConfigureAwait(false);
        return (outcome, process.Settled, process.Note);
    }

    /// <summary>Runs a step's process to its end, however that comes about.</summary>
    async Task<ProcessRun> ExecuteAsync(
        BuildRun run,
        int index,
        BuildRunStep step,
        RunLog log,
        CancellationToken token)
    {
        string directory;
        try
        {
            directory = await WorkingDirectoryAsync(run, step.WorkingDirectory, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // No process was started on this path, so the step counts as settled.
            return new ProcessRun("cancelled", null, true, null, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new ProcessRun("failed", null, true, exception.Message, false);
        }

        // The precedence is fixed. The English-locale defaults come first, recipe values may
        // override them, and then the baseline owner kind and branch override anything the recipe
        // set under those names.
        var environment = new Dictionary<string, string?>(Environment, StringComparer.Ordinal);
        foreach (var (name, value) in run.Recipe.Values)
            environment[name] = value;
        environment["AGENTDS_BUILD_OWNER_KIND"] = run.Recipe.Baseline.OwnerKind;
        environment["AGENTDS_INTERIM_BASELINE"] = run.Recipe.Baseline.Branch;

        // The credential is looked up only for a step that names a feed. If the sign-in is absent,
        // the step fails with the same prerequisite diagnostic used for a missing tool.
        if (step.PackageFeedCredential is { } feed)
        {
            await log.SystemAsync(index, SystemLines.FeedCredential(feed)).ConfigureAwait(false);
            var credential = await FeedCredentialAsync(directory, token).ConfigureAwait(false);
            if (credential is null)
            {
                run.Diagnostic(RunDiagnostics.Missing(index, GitHubSignIn));
                await log.SystemAsync(index, SystemLines.Missing(GitHubSignIn)).ConfigureAwait(false);
                return new ProcessRun("failed", null, true, null, false);
            }

            // The variable name is the prefix plus the feed name. A feed named "github" gives
            // NuGetPackageSourceCredentials_github.
            environment[$"{FeedCredentialPrefix}{feed}"] = credential;
        }

        IProcessSession process;
        try
        {
            process = await processes.StartAsync(new ProcessStartRequest(
                    step.Argv[0],
                    [.. step.Argv.Skip(1)],
                    directory,
                    await ScopeAsync(run.Owner, token).ConfigureAwait(false),
                    ProcessIoMode.Redirected,
                    environment)
                {
                    SharedTemporaryStoreName = run.Request.Tests ? BuildRunStore.TestResultsName(run.Id) : null,
                    HostInstall = run.Recipe.Purpose == "host-install",
                },
                token).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            var missing = Prerequisites.Describe(step.Argv[0]);
            run.Diagnostic(RunDiagnostics.Missing(index, missing));
            await log.SystemAsync(index, SystemLines.Missing(missing)).ConfigureAwait(false);
            return new ProcessRun("failed", null, true, null, false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return new ProcessRun("cancelled", null, true, null, false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException
            or ToolOperationDeniedException)
        {
            return new ProcessRun("failed", null, true, $"The step could not start: {exception.Message}", false);
        }

        await using var owned = process.ConfigureAwait(false);
        // Standard input is closed at once, so a step that reads input sees end of input instead
        // of waiting forever.
        process.StandardInput?.Dispose();
        if (process.StandardOutput is { } standardOutput && process.StandardError is { } standardError)
            return await ObserveAsync(run, index, process, standardOutput, standardError, log, token).ConfigureAwait(false);

        // Without both output streams the step cannot be observed. The process is stopped, and the
        // run is settled only if that stop was seen to finish.
        var settled = (await StopOwnedAsync(process).ConfigureAwait(false)).Settled;
        return new ProcessRun("failed", null, settled, "The host did not provide the process's output streams.", false);
    }

    /// <summary>Builds a package feed credential from the operator's `gh` sign-in.</summary>
    /// <remarks>
    /// A missing or signed-out `gh` comes back as absence.
    /// </remarks>
    async Task<string?> FeedCredentialAsync(string directory, CancellationToken token)
    {
        // The login is queried first. If it yields nothing, the token query is skipped and the
        // credential is absent.
        var login = await GitHubAsync(directory, ["api", "user", "--jq", ".login"], token).ConfigureAwait(false);
        if (login is null)
            return null;
        var access = await GitHubAsync(directory, ["auth", "token"], token).ConfigureAwait(false);
        return access is null
            ? null
            : $"Username={login};Password={access};ValidAuthenticationTypes=Basic";
    }

    /// <summary>Runs one `gh` query and returns its trimmed standard output, or null when it has nothing to give.</summary>
    async Task<string?> GitHubAsync(string directory, IReadOnlyList<string> arguments, CancellationToken token)
    {
        ProcessRunResult result;
        try
        {
            result = await processes.RunAsync(new ProcessRunRequest(
                new ProcessStartRequest("gh", arguments, directory, null, ProcessIoMode.Redirected)
                {
                    OutputRetention = ProcessOutputRetention.StandardOutputHeadAndTail,
                }), token).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            return null;
        }

        var value = Encoding.UTF8.GetString(result.Output).Trim();
        // A nonzero exit or blank output both come back as null. Any trailing newline is removed
        // by the trim.
        return result.Exit.ExitCode == 0 && value.Length > 0 ? value : null;
    }

    /// <summary>Resolves a relative step directory under the recorded workspace, refusing anything a link sends outside it.</summary>
    async Task<string> WorkingDirectoryAsync(BuildRun run, string directory, CancellationToken token)
    {
        var scope = await OwnerScopeAsync(run, token).ConfigureAwait(false);
        var entry = await scope.GetInfoAsync(directory, token).ConfigureAwait(false);
        // DirectoryNotFoundException is an IOException, so ExecuteAsync turns this into a failed
        // step rather than a run-level error.
        if (entry is null || entry.Kind != FileEntryKind.Directory)
            throw new DirectoryNotFoundException($"The step's working directory is unavailable: {directory}");
        // The check uses the resolved path the scope returned. A relative directory that passes
        // through a link to somewhere else is therefore refused.
        if (!PathContainment.IsWithin(entry.Path, run.Workspace))
            throw new IOException("The step's working directory resolves through a link outside the workspace.");
        return entry.Path;
    }

    async Task<IFileScope> OwnerScopeAsync(BuildRun run, CancellationToken token)
    {
        var session = await RequiredSessionAsync(run.Owner, token).ConfigureAwait(false);
        // Worker conversations and ordinary sessions have separate file scopes, chosen by the
        // owning session's kind.
        IFileScope? scope = session.Kind == ConversationKind.Worker
            ? await files.ForWorkerAsync(run.Owner.Id, token).ConfigureAwait(false)
            : await files.ForSessionAsync(run.Owner.Id, token).ConfigureAwait(false);
        // A null scope means the owner is gone. An IOException keeps this on the same failed-step
        // path as an unavailable directory.
        return scope ?? throw new IOException("The conversation that owns this run is gone, so its files are not available.");
    }

    async Task<HostScopeTarget> ScopeAsync(ConversationOwner owner, CancellationToken token)
    {
        var session = await RequiredSessionAsync(owner, token).ConfigureAwait(false);
        var kind = session.Kind == ConversationKind.Worker ? HostScopeKind.Worker : HostScopeKind.Session;
        return new HostScopeTarget(kind, owner.Id);
    }

    async Task<SessionSnapshot> RequiredSessionAsync(ConversationOwner owner, CancellationToken token)
        => (await sessions.GetSessionAsync(owner.Id, token).ConfigureAwait(false))
            ?? throw new IOException("The conversation that owns this run is gone, so its files are not available.");

    /// <summary>Asks an owned process to stop, escalating if it declines, and returns whether its end was observed.</summary>
    static async Task<(ProcessExit? Process, bool Settled)> StopOwnedAsync(IProcessSession process)
    {
        try
        {
            await process.RequestStopAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // The polite stop gets up to five seconds, and the forced stop gets another five.
                // A second timeout is caught below and reported as unsettled.
                return (await process.WaitForExitAsync(CancellationToken.None).WaitAsync(StopWait, CancellationToken.None).ConfigureAwait(false), true);
            }
            catch (TimeoutException)
            {
                await process.ForceStopAsync(CancellationToken.None).ConfigureAwait(false);
                return (await process.WaitForExitAsync(CancellationToken.None).WaitAsync(StopWait, CancellationToken.None).ConfigureAwait(false), true);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException)
        {
            // An end that could not be confirmed returns no exit and unsettled. The caller then
            // keeps the run from acknowledging a host upgrade.
            return (null, false);
        }
    }

    /// <summary>Reads one stream to its end, sending each chunk to the channel as it arrives.</summary>
    static async Task DrainAsync(Stream stream, string channel, ChannelWriter<BuildOutputChunk> output)
    {
        // Invalid UTF-8 is replaced rather than thrown, so odd bytes never end a drain. The stream
        // is left open because the process session owns it.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, false), false, 4096, true);
        var buffer = new char[2048];
        while (true)
        {
            var length = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false);
            // A zero-length read means the stream has ended.
            if (length == 0)
                return;
            // This awaits the channel write, so a bounded channel slows reading instead of
            // dropping output.
            await output.WriteAsync(new BuildOutputChunk(channel, new string(buffer, 0, length))).ConfigureAwait(false);
        }
    }

    /// <summary>Finds the first step whose executable the machine cannot resolve, so the run halts there.</summary>
    /// <param name="path">The `PATH` to resolve against; the machine's own when omitted.</param>
    static (int Index, MissingPrerequisite Prerequisite)? FirstMissing(BuildRunRecipe recipe, string? path = null)
        => FirstMissing(recipe, null, path);

    /// <summary>Finds the first missing step, resolving each working directory under <paramref name="workspace"/> when one is given.</summary>
    static (int Index, MissingPrerequisite Prerequisite)? FirstMissing(BuildRunRecipe recipe, string? workspace, string? path)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // A null PATH is passed through as is when the machine has no PATH variable.
        path ??= System.Environment.GetEnvironmentVariable("PATH");
        for (var index = 0; index < recipe.Steps.Count; index++)
        {
            var step = recipe.Steps[index];
            // Each step resolves against its own working directory, taken under the workspace, so a
            // relative executable is found from that directory.
            var directory = workspace is null
                ? step.WorkingDirectory
                : Path.GetFullPath(Path.Combine(workspace, step.WorkingDirectory));
            if (Prerequisites.Resolve(step.Argv[0], directory, path) is null)
                return (index, Prerequisites.Describe(step.Argv[0]));
        }
        return null;
    }

    static readonly Action<ILogger, Guid, string, Exception> SummaryFailed = LoggerMessage.Define<Guid, string>(
        LogLevel.Warning,
        new EventId(4, "BuildRunSummaryFailed"),
        "Build run {RunId} could not write its summary: {Error}.");
    static readonly Action<ILogger, Guid, Guid, string, Exception> AcknowledgeFailed = LoggerMessage.Define<Guid, Guid, string>(
        LogLevel.Warning,
        new EventId(5, "BuildRunAcknowledgeFailed"),
        "Build run {RunId} could not acknowledge host upgrade {UpgradeId}: {Error}.");
    static readonly Action<ILogger, Guid, Guid, string, Exception> ReleaseFailed = LoggerMessage.Define<Guid, Guid, string>(
        LogLevel.Warning,
        new EventId(6, "BuildRunReleaseFailed"),
        "Build run {RunId} could not release plugin install {InstallId}: {Error}.");

    /// <summary>How a step's process ended.</summary>
    /// <param name="State"><c>succeeded</c>, <c>failed</c>, or <c>cancelled</c>.</param>
    /// <param name="ExitCode">The exit code, absent when the process was cancelled or never started.</param>
    /// <param name="Settled">Whether its end was observed; false when cleanup itself could not finish.</param>
    /// <param name="Note">The operator's-eye reason for a failure, absent when the exit code said enough.</param>
    /// <param name="NoTestsMatched">Whether the tool reported that a test filter selected nothing.</param>
    private sealed record ProcessRun(
        string State,
        int? ExitCode,
        bool Settled,
        string? Note,
        bool NoTestsMatched);
}
