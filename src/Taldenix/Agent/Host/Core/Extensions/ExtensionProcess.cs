/*
 * Launches an extension host as a child process with redirected standard streams, wraps its input
 * and output in an ExtensionEndpoint, and follows the process through its lifetime. The
 * constructor starts draining standard error and begins startup, which races readiness, a reported
 * load failure, process exit and a timeout. Once the extension is ready, a watcher reports
 * unexpected exit through Crashed, and a ping loop kills the process after repeated missed
 * replies. StopAsync and DisposeAsync raise a shared stop flag and cancel the stopping token
 * first, so neither background task reports that shutdown as a crash.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using Serilog;
using StreamJsonRpc;

namespace Taldenix.Agent.Host.Core.Extensions;

/// <summary>
/// A running extension host process and the peer on its standard streams. Standard output carries the
/// protocol and standard error is always drained and logged.
/// </summary>
public sealed class ExtensionProcess : IAsyncDisposable
{
    /// <summary>Consecutive unanswered liveness requests before the peer is considered hung.</summary>
    private const int UnansweredLimit = 3;

    private readonly Process process;
    private readonly TimeProvider time;
    private readonly ILogger logger;
    private readonly string extensionId;
    private readonly ExtensionProcessTimings timings;
    private readonly Task errors;

    /// <summary>
    /// Stop flag: 0 while running, 1 once StopAsync or DisposeAsync has begun. It is written with
    /// Interlocked and read with Volatile by WatchAsync and PingAsync to suppress crash reports.
    /// </summary>
    private int stopRequested;
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// The watcher and the ping loop both call TrySetResult, so whichever reports first wins.
    /// Continuations run asynchronously so awaiting code does not run inline on either background
    /// task.
    /// </summary>
    private readonly TaskCompletionSource<string> crashed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ExtensionProcess(
        Process process,
        ExtensionEndpoint endpoint,
        string extensionId,
        TimeProvider time,
        ILogger logger,
        ExtensionProcessTimings timings)
    {
        this.process = process;
        Endpoint = endpoint;
        this.extensionId = extensionId;
        this.time = time;
        this.logger = logger;
        this.timings = timings;
        // Draining starts at construction, before startup waits on output, so the child is not
        // left blocked writing to a full error pipe.
        errors = Task.Run(LogErrorsAsync);

        // This is assigned last because StartAsync reads Endpoint, timings and process, which must
        // already be set.
        Startup = StartAsync();
    }

    /// <summary>The protocol connection; available once the host is running.</summary>
    public ExtensionEndpoint Endpoint { get; }

    /// <summary>
    /// Whether the extension became ready or announced a load failure.
    /// </summary>
    public Task<ExtensionStartup> Startup { get; }

    /// <summary>
    /// Completes with a description when the process exits unexpectedly after startup; never completes
    /// for a process that was asked to stop.
    /// </summary>
    public Task<string> Crashed => crashed.Task;

    /// <summary>Starts the host in extension mode and opens the two-way connection on its streams.</summary>
    /// <remarks>
    /// <paramref name="disable"/> is the supervisor's action for the tools this extension contributes.
    /// </remarks>
    public static ExtensionProcess Start(
        ExtensionHostOptions host,
        string folder,
        PluginManifest manifest,
        PluginServiceBindings services,
        Func<string, CancellationToken, ValueTask> disable,
        IPluginSettings turnContext,
        TimeProvider time,
        ILogger logger,
        ExtensionProcessTimings timings)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.Kind != FeatureKind.Extension)
        {
            throw new ArgumentException("The manifest does not declare an extension.", nameof(manifest));
        }

        var start = new ProcessStartInfo(host.Executable)
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var argument in host.Arguments)
        {
            start.ArgumentList.Add(argument);
        }
        foreach (var (name, value) in host.Environment)
        {
            start.Environment[name] = value;
        }
        // Host arguments come first and the three positional values last, giving a command line of
        // the form host.Executable, host.Arguments, folder, assembly, type.
        start.ArgumentList.Add(folder);
        start.ArgumentList.Add(manifest.Entry.Assembly);
        start.ArgumentList.Add(manifest.Entry.Type);

        var process = Process.Start(start)
                      ?? throw new InvalidOperationException("The extension host did not start.");
        var endpoint = new ExtensionEndpoint(
            process.StandardInput.BaseStream,
            process.StandardOutput.BaseStream,
            new ExtensionIdentity(manifest.Id, manifest.Version),
            services,
            disable,
            turnContext,
            time);
        return new ExtensionProcess(process, endpoint, manifest.Id, time, logger, timings);
    }

    /// <summary>Asks the host to stop, kills it if it does not exit by <paramref name="deadline"/>.</summary>
    public async Task StopAsync(TimeSpan deadline)
    {
        // The flag is raised before anything can make the process exit, so a watcher that sees the
        // exit afterwards stays silent.
        Interlocked.Exchange(ref stopRequested, 1);
        await stopping.CancelAsync().ConfigureAwait(false);

        using var limit = new CancellationTokenSource(deadline, time);
        try
        {
            // An already exited process gets no shutdown request but still passes through the
            // bounded wait.
            if (!process.HasExited)
            {
                await Endpoint.ShutdownAsync(limit.Token).ConfigureAwait(false);
            }
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or
                                              ConnectionLostException or RemoteRpcException or
                                              ObjectDisposedException)
        {
            // A deadline expiry, a lost connection, a remote error or a disposed stream all end in
            // a forced kill.
            Kill();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref stopRequested, 1);
        await stopping.CancelAsync().ConfigureAwait(false);
        // Disposal kills without asking first. The error drain is awaited before process.Dispose
        // because it reads the process's standard error.
        Kill();
        await Endpoint.DisposeAsync().ConfigureAwait(false);
        await errors.ConfigureAwait(false);
        process.Dispose();
        stopping.Dispose();
    }

    private async Task<ExtensionStartup> StartAsync()
    {
        var exit = process.WaitForExitAsync();
        using var deadline = new CancellationTokenSource();
        // This delay is tied to deadline, which is cancelled once the outcome is known, so the
        // timer does not outlive startup.
        var expired = Task.Delay(timings.Startup, time, deadline.Token);

        var first = await Task.WhenAny(Endpoint.Ready, Endpoint.Failed, exit, expired).ConfigureAwait(false);

        // The extension announces a failed load and exits immediately afterwards. Give that
        // notification a short grace beyond the process exit so a clean load failure is not reported as
        // a crash.
        if (ReferenceEquals(first, exit))
        {
            // The grace period lasts until a notification arrives, the incoming stream is drained,
            // or the original startup timeout expires, whichever comes first.
            await Task.WhenAny(Endpoint.Ready, Endpoint.Failed, Endpoint.DrainIncomingAsync(), expired)
                .ConfigureAwait(false);
            // Ready takes precedence over Failed, and both take precedence over the timeout. If
            // none has completed, first stays as exit.
            if (Endpoint.Ready.IsCompleted)
            {
                first = Endpoint.Ready;
            }
            else if (Endpoint.Failed.IsCompleted)
            {
                first = Endpoint.Failed;
            }
            else if (expired.IsCompleted)
            {
                first = expired;
            }
        }
        await deadline.CancelAsync().ConfigureAwait(false);

        if (ReferenceEquals(first, Endpoint.Ready))
        {
            // Both monitors start only on a ready outcome and are not awaited. Their results reach
            // callers only through Crashed.
            _ = Task.Run(() => WatchAsync(exit));
            _ = Task.Run(PingAsync);
            return new ExtensionStartup(ExtensionStartupOutcome.Ready, null, null);
        }

        if (ReferenceEquals(first, Endpoint.Failed))
        {
            var load = await Endpoint.Failed.ConfigureAwait(false);
            return new ExtensionStartup(ExtensionStartupOutcome.LoadFailed, load.Message, load);
        }

        // Both the exit case and the timeout case are reported as Crashed. Kill matters for the
        // timeout, where the host may still be running.
        Kill();
        var message = ReferenceEquals(first, exit)
            ? $"The extension host exited with code {process.ExitCode} before the extension was ready."
            : $"The extension was not ready within {timings.Startup.TotalSeconds:0} seconds.";
        return new ExtensionStartup(ExtensionStartupOutcome.Crashed, message, null);
    }

    private async Task WatchAsync(Task exit)
    {
        await exit.ConfigureAwait(false);
        if (Volatile.Read(in stopRequested) == 0)
        {
            crashed.TrySetResult($"The extension host exited with code {process.ExitCode}.");
        }
    }

    private async Task PingAsync()
    {
        var token = stopping.Token;

        // A deterministic per-extension offset staggers liveness across the workspace's extensions.
        var unanswered = 0;
        try
        {
            await Task.Delay(Offset(), time, token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                // Each round starts a ping and an interval delay together. A reply counts only if
                // it completes successfully before the delay, so a faulted or late reply counts as
                // unanswered.
                var reply = Endpoint.PingAsync(token);
                var due = Task.Delay(timings.PingInterval, time, token);
                var outcome = await Task.WhenAny(reply, due).ConfigureAwait(false);

                if (ReferenceEquals(outcome, reply) && reply.IsCompletedSuccessfully)
                {
                    unanswered = 0;
                }
                else if (++unanswered >= UnansweredLimit)
                {
                    // Missed pings during shutdown are expected, so no crash is reported while a
                    // stop is in progress.
                    if (Volatile.Read(in stopRequested) != 0)
                    {
                        return; // The host was asked to stop and is already exiting.
                    }
                    crashed.TrySetResult(
                        $"{UnansweredLimit} consecutive pings went unanswered.");
                    Kill();
                    return;
                }
                // Waiting out the remaining interval keeps pings one interval apart even when
                // replies arrive quickly.
                await due.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private TimeSpan Offset()
    {
        var hash = 0;
        foreach (var character in extensionId)
        {
            // For example, "ab" gives 0*31+97=97, then 97*31+98=3105. With a 1000 ms interval, the
            // offset is 3105 % 1000 = 105 ms.
            hash = (hash * 31) + character;
        }
        // The range is at least 1 so that an interval shorter than a millisecond cannot cause a
        // modulo by zero.
        var range = Math.Max(1L, (long)timings.PingInterval.TotalMilliseconds);
        // Masking with int.MaxValue clears the sign bit, so a hash that overflowed to a negative
        // number still gives a non-negative offset.
        return TimeSpan.FromMilliseconds((hash & int.MaxValue) % range);
    }

    private Task LogErrorsAsync() =>
        StandardErrorLog.DrainAsync(process.StandardError, logger, $"Extension {extensionId}");

    private void Kill()
    {
        try
        {
            // The process can exit between this check and the kill. That race, and calls after
            // disposal, surface as the exceptions caught below.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception
                                              is InvalidOperationException or
                                              Win32Exception)
        {
            // Already exited or being disposed.
        }
    }
}
