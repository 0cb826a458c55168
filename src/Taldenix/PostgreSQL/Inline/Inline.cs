/*
 * Hosts a PostgreSQL postmaster inside a service process. RunAsync claims the store, wires a
 * cluster transaction into a lifecycle, exposes one status operation through a control host, waits
 * for draining, and then runs ordered cleanup stages. PostgreSqlLifecycle opens the postmaster,
 * publishes Ready, watches for its exit, and restarts it while RestartPolicy allows at most three
 * starts within the launch window. Status is shared under a lock, and each change is pushed as an
 * empty "changed" event, so subscribers re-query the status operation to learn the new state.
 */
namespace Taldenix.PostgreSQL.Inline;

using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Npgsql;

/// <summary>
/// Runtime layout is packageDirectory/postgres/&lt;major&gt;/bin/&lt;name&gt;, with ".exe" appended
/// on Windows.
/// </summary>
internal sealed record NativeRuntime(int Major, string Root)
{
    static readonly string Extension = OperatingSystem.IsWindows() ? ".exe" : "";
    /// <summary>
    /// For major 16, Root becomes packageDirectory/postgres/16, and the runtime is accepted only if
    /// Root/bin/postgres (or postgres.exe) exists; otherwise DirectoryNotFoundException is thrown.
    /// The invariant culture keeps the folder name as plain digits.
    /// </summary>
    internal static NativeRuntime Open(string packageDirectory, int major)
    {
        var root = Path.Combine(packageDirectory, "postgres", major.ToString(CultureInfo.InvariantCulture));
        var runtime = new NativeRuntime(major, root);
        if (!File.Exists(runtime.Program("postgres")))
            throw new DirectoryNotFoundException($"The service package has no PostgreSQL {major} runtime at {root}.");
        return runtime;
    }
    internal string Program(string name) => Path.Combine(Root, "bin", name + Extension);
    internal string BinDirectory => Path.Combine(Root, "bin");
}

internal static class PostgreSqlBackend
{
    internal const string StatusOperation = "postgresql.status", ChangedEvent = "postgresql.changed";
    /// <summary>
    /// Ordinal set holding only the status operation; it is handed to the control host as the
    /// operations it serves.
    /// </summary>
    static readonly IReadOnlySet<string> Operations = new HashSet<string>([StatusOperation], StringComparer.Ordinal);
    /// <summary>
    /// Events carry no data, so a subscriber only learns that something changed and must call the
    /// status operation for details.
    /// </summary>
    static readonly JsonElement EmptyPayload = JsonSerializer.SerializeToElement(new { });

    /// <summary>
    /// Returns 0 when another process already owns the store (owner is null) or after a clean
    /// shutdown. Returns 1 for any exception caught here. Cleanup failures end the process with
    /// Environment.Exit(1) instead of returning.
    /// </summary>
    internal static async Task<int> RunAsync(ServiceStart start, IInlinePlatform platform, CancellationToken token = default)
    {
        try
        {
            await using var owner = await platform.Services.TryOwnAsync(start, token).ConfigureAwait(false);
            if (owner is null)
                return 0;
            var cluster = new ClusterTransaction(platform, owner.StorePath, start.StoreId,
                                                 NativeRuntimes.Locate(AppContext.BaseDirectory));
            await using var lifecycle = new PostgreSqlLifecycle(cluster.OpenAsync, cluster.RestartAsync,
                                                                new RestartPolicy(TimeProvider.System));
            await using var control = new ServiceControlHost(
                owner.Epoch, Operations,
                lifecycle.HandleAsync, stagingPath: owner.StagingPath,
                startupTimestamp: TimeProvider.System.GetTimestamp(),
                connectionEnded: (connection, reason, expected) =>
                {
                    if (!expected)
                        Trace.TraceError($"The PostgreSQL service's connection {connection} ended: {reason}.");
                });
            // Changed is assigned only after control exists, because the lambda uses it. It is
            // also set before lifecycle.RunAsync starts, so the first Ready status reaches
            // subscribers.
            lifecycle.Changed = () => control.PublishEventAsync(ChangedEvent, EmptyPayload);
            await owner.PublishAsync(token).ConfigureAwait(false);
            using var peers = new ServicePeerHost(owner, control);
            // The lifecycle loop runs in the background and is awaited only after cleanup has
            // stopped it.
            var running = lifecycle.RunAsync();
            // Waits until the control host starts draining. Cancelling the token is treated as a
            // shutdown request, not a failure, and falls through to cleanup.
            try { await control.Draining.WaitAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            // Stages run in order: stop accepting peers, stop the postmaster, then dispose control
            // and join the peer connections. The combined result is checked afterwards.
            var cleanup = await ServiceProcessShutdown.RunAsync([
                new ServiceCleanupStage("accept", _ => peers.StopAcceptingAsync()),
                new ServiceCleanupStage("postgresql", _ => lifecycle.StopAsync(CancellationToken.None)),
                new ServiceCleanupStage("subscribers", async _ =>
                {
                    await control.DisposeAsync().ConfigureAwait(false);
                    await peers.JoinPeersAsync().ConfigureAwait(false);
                }),
            ]).ConfigureAwait(false);
            // LoopAsync catches its own failures and ends once StopAsync cancels its token, so
            // this await completes after the postgresql stage.
            await running.ConfigureAwait(false);
            if (!cleanup.Succeeded)
            {
                foreach (var failure in cleanup.Failures)
                    Trace.TraceError($"The PostgreSQL service's {failure.Stage} cleanup failed. {failure.Error}");
                // Exiting here means owner.CompleteAsync is never reached for a failed cleanup.
                Environment.Exit(1);
            }
            await owner.CompleteAsync().ConfigureAwait(false);
            return 0;
        }
        catch (Exception failure)
        {
            Trace.TraceError($"The PostgreSQL service is unavailable. {failure}");
            return 1;
        }
    }
}

internal sealed class PostgreSqlLifecycle(
    Func<CancellationToken, Task<RunningPostmaster>> open,
    Func<CancellationToken, Task<RunningPostmaster>> restart,
    RestartPolicy policy) : IAsyncDisposable
{
    internal Func<Task>? Changed { get; set; }
    readonly object gate = new();
    readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Starts as Starting with no server id, connection string or error until the first open
    /// completes.
    /// </summary>
    PostgreSqlStatus status = new(PostgreSqlState.Starting, null, null, null);
    /// <summary>
    /// The postmaster currently marked Ready, or null between an exit and a restart; always read
    /// and written under gate.
    /// </summary>
    RunningPostmaster? current;
    /// <summary>
    /// run is the loop task that StopCoreAsync awaits. stopped memoizes StopCoreAsync, so repeated
    /// StopAsync or DisposeAsync calls share a single shutdown.
    /// </summary>
    Task? run, stopped;

    internal PostgreSqlStatus Status
    {
        get
        {
            lock (gate)
                return status;
        }
    }

    /// <summary>
    /// Ignores the request and returns a JSON snapshot of Status in a read-only stream, serialized
    /// with the shared InlineJson options.
    /// </summary>
    internal ValueTask<ServiceOperationResult> HandleAsync(ServiceRequestContext context, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Status, InlineJson.Options);
        return new(new ServiceOperationResult(
            ServiceResultStatus.Succeeded, new MemoryStream(bytes, false)));
    }

    /// <summary>
    /// Keeps the task so StopCoreAsync can wait for the loop to finish before stopping the
    /// postmaster.
    /// </summary>
    internal Task RunAsync() => run = LoopAsync();

    async Task LoopAsync()
    {
        var token = stopping.Token;
        try
        {
            // Records the first start in the policy. A fresh policy has an empty queue, so the
            // result is ignored.
            policy.TryBeginStart();
            var running = await open(token).ConfigureAwait(false);
            await ReadyAsync(running).ConfigureAwait(false);
            while (true)
            {
                // Completes when the postmaster exits, or throws when the stopping token is
                // cancelled.
                var exit = await running.Exited.WaitAsync(token).ConfigureAwait(false);
                // Clears current before disposing, so StopCoreAsync does not stop a postmaster
                // that is already being disposed.
                lock (gate)
                    current = null;
                await running.DisposeAsync().ConfigureAwait(false);
                await PublishAsync(new(PostgreSqlState.Starting, null, null,
                                       new PostgreSqlError(PostgreSqlErrorKind.ServerRestarting,
                                       "PostgreSQL stopped unexpectedly. Existing connections were lost; the server is restarting."))).ConfigureAwait(false);
                // The restart policy may refuse to start now. The postmaster is already
                // gone, and nothing will try again — so the service must say so rather
                // than report Starting forever.
                if (!policy.TryBeginStart())
                {
                    // With starts at 0s, 10s and 20s and a crash at 30s, all three still fall
                    // inside a window longer than 30s, so TryBeginStart refuses and the loop ends
                    // in Failed.
                    await PublishAsync(new(PostgreSqlState.Failed, null, null,
                        new PostgreSqlError(PostgreSqlErrorKind.RestartLimitReached,
                            $"PostgreSQL cannot start again because three starts began within the last sixty seconds. Automatic restart has stopped: {exit.Reason}"))).ConfigureAwait(false);
                    return;
                }
                running = await restart(token).ConfigureAwait(false);
                await ReadyAsync(running).ConfigureAwait(false);
            }
        }
        // Cancellation is shutdown; failures are published as a Failed status.
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (PostgreSqlInlineException failure)
        {
            await PublishAsync(new(PostgreSqlState.Failed, null, null, failure.Error)).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            Console.Error.WriteLine($"The PostgreSQL service lifecycle failed. {failure}");
            // Socket failures also report their error codes, which the exception text alone may
            // not show.
            var reason = failure is SocketException socket
                ? $"SocketErrorCode={socket.SocketErrorCode}, NativeErrorCode={socket.NativeErrorCode}: {failure}"
                : failure.ToString();
            await PublishAsync(new(PostgreSqlState.Failed, null, null,
                new PostgreSqlError(PostgreSqlErrorKind.StartFailed,
                $"PostgreSQL could not start during the service lifecycle: {reason}"))).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// current is set before Ready is published, so a stop that follows the announcement finds the
    /// postmaster to stop.
    /// </summary>
    async Task ReadyAsync(RunningPostmaster running)
    {
        lock (gate)
            current = running;
        await PublishAsync(new(PostgreSqlState.Ready, running.ServerId, running.ConnectionString, null)).ConfigureAwait(false);
    }

    internal Task StopAsync(CancellationToken stopToken)
    {
        lock (gate)
            return stopped ??= StopCoreAsync(stopToken);
    }
    public ValueTask DisposeAsync() => new(StopAsync(CancellationToken.None));

    async Task StopCoreAsync(CancellationToken stopToken)
    {
        // Cancels first so the loop leaves its wait or restart. Awaiting run then ensures no
        // restart can replace current after it is taken below.
        await stopping.CancelAsync().ConfigureAwait(false);
        if (run is not null)
            await run.ConfigureAwait(false);
        RunningPostmaster? running;
        lock (gate)
        {
            running = current;
            current = null;
        }
        try
        {
            if (running is not null)
                await running.StopAsync(stopToken).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            Trace.TraceError($"PostgreSQL did not stop cleanly. {failure}");
        }
        finally
        {
            if (running is not null)
                await running.DisposeAsync().ConfigureAwait(false);
            // Safe to dispose only here, because the loop has already finished with the token.
            stopping.Dispose();
        }
    }

    /// <summary>
    /// Status is swapped under the lock, but Changed runs outside it. Failures are logged rather
    /// than thrown, so a broken subscriber cannot end the loop.
    /// </summary>
    async Task PublishAsync(PostgreSqlStatus next)
    {
        lock (gate)
            status = next;
        if (Changed is not null)
        {
            try { await Changed().ConfigureAwait(false); }
            catch (Exception failure)
            {
                Trace.TraceError($"The PostgreSQL service could not tell its subscribers that its status changed. {failure}");
            }
        }
    }
}

/// <summary>
/// Sliding-window limit: a start is allowed only when fewer than three earlier starts fall within
/// ServiceProtocol.LaunchWindow.
/// </summary>
internal sealed class RestartPolicy(TimeProvider time)
{
    readonly Queue<long> starts = new();

    internal bool TryBeginStart()
    {
        var now = time.GetTimestamp();
        // Drops timestamps at least one window old, oldest first, because starts are queued in
        // time order.
        while (starts.TryPeek(out var started) && time.GetElapsedTime(started, now) >= ServiceProtocol.LaunchWindow)
            starts.Dequeue();
        if (starts.Count >= 3)
            return false;
        starts.Enqueue(now);
        return true;
    }
}

/// <summary>
/// Wraps one started server: its identity, connection string, exit task, and a stop callback.
/// </summary>
internal sealed class RunningPostmaster(Guid serverId, string connectionString, Task<PostmasterExit> exited,
                                        Func<CancellationToken, Task> stop) : IAsyncDisposable
{
    internal Guid ServerId { get; } = serverId;
    internal string ConnectionString { get; } = connectionString;
    internal Task<PostmasterExit> Exited { get; } = exited;
    /// <summary>
    /// An already exited postmaster needs no stop, so the callback is skipped.
    /// </summary>
    internal Task StopAsync(CancellationToken token) => Exited.IsCompleted ? Task.CompletedTask : stop(token);
    public async ValueTask DisposeAsync()
    {
        if (!Exited.IsCompleted)
            await stop(CancellationToken.None).ConfigureAwait(false);
    }
}

internal sealed record PostmasterExit(int ExitCode, string Reason);

/// <summary>
/// Web defaults (camelCase names, case-insensitive reads), required constructor parameters and
/// nullability enforced, and enums written as camelCase strings with integer values rejected.
/// </summary>
internal static class InlineJson
{
    internal static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            RespectNullableAnnotations = true,
            RespectRequiredConstructorParameters = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) },
        };
        // Freezes the shared instance, filling in a default type resolver, so no caller can change
        // the options after first use.
        options.MakeReadOnly(true);
        return options;
    }
}

/// <summary>Failure from starting or initializing the service-owned PostgreSQL cluster.</summary>
public sealed class PostgreSqlInlineException(PostgreSqlError error, Exception? innerException = null)
    : IOException((error ?? throw new ArgumentNullException(nameof(error))).Message, innerException)
{
    /// <summary>Stable reason for the failure.</summary>
    public PostgreSqlError Error { get; } = error;
}

/// <summary>Stable PostgreSQL failure payload.</summary>
public sealed record PostgreSqlError(PostgreSqlErrorKind Kind, string Message);
