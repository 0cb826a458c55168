using System.Diagnostics;
using Npgsql;

namespace Taldenix.PostgreSQL.Inline;

/// <summary>Real <c>initdb</c>, <c>pg_upgrade</c> and <c>postgres</c>, started through the platform.</summary>
/// <remarks>Superuser <c>taldenix</c>, trust auth, reachable only through the private Unix socket directory.</remarks>
internal class ClusterEngine
{
    private const int Port = 5432;
    private const string User = "taldenix";
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(100);

    private readonly IInlinePlatform platform;

    public ClusterEngine(IInlinePlatform platform) => this.platform = platform;

    /// <summary><c>initdb</c> with superuser <c>taldenix</c>, trust local auth, checksums on.</summary>
    internal virtual Task InitializeAsync(NativeRuntime runtime, string clusterDirectory, CancellationToken token)
    {
        var parent = Path.GetDirectoryName(clusterDirectory)!;
        Directory.CreateDirectory(parent);
        return RunToolAsync("initdb", runtime.Program("initdb"), ["-D", clusterDirectory, "--username=taldenix",
            "--encoding=UTF8", "--locale=C", "--auth=trust", "--data-checksums"], workingDirectory: parent, token);
    }

    /// <summary><c>pg_upgrade --check</c> then the conversion proper. <paramref name="stagingDirectory"/> is the working dir.</summary>
    internal virtual async Task ConvertAsync(NativeRuntime oldRuntime, NativeRuntime newRuntime, string sourceDirectory,
        string candidateDirectory, string stagingDirectory, CancellationToken token)
    {
        string[] arguments =
        [
            "--old-bindir", oldRuntime.BinDirectory, "--new-bindir", newRuntime.BinDirectory,
            "--old-datadir", sourceDirectory, "--new-datadir", candidateDirectory,
            "--username", User, "--socketdir", platform.ScratchDirectory,
        ];
        var program = newRuntime.Program("pg_upgrade");
        // The check pass runs first so an incompatible pair of clusters fails before the
        // conversion touches the candidate directory; both passes share the same arguments.
        await RunToolAsync("pg_upgrade --check", program, [.. arguments, "--check"], workingDirectory: stagingDirectory, token).ConfigureAwait(false);
        await RunToolAsync("pg_upgrade", program, arguments, workingDirectory: stagingDirectory, token).ConfigureAwait(false);
    }

    /// <summary>Starts <c>postgres</c> and returns only once it answers queries.</summary>
    internal virtual async Task<RunningPostmaster> StartAsync(NativeRuntime runtime, string clusterDirectory, CancellationToken token)
    {
        var scratch = platform.ScratchDirectory;
        var output = new OutputTail();
        var process = platform.StartProcess(runtime.Program("postgres"), [
            "-D", clusterDirectory, "-p", Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-k", QuoteDirectoryListElement(scratch), "-c", "listen_addresses=", "-c", "unix_socket_permissions=0700",
            // A crashed backend stops the server instead of PostgreSQL restarting it on its own.
            "-c", "restart_after_crash=off",
        ], workingDirectory: clusterDirectory);

        // The identity is read before the exit observer takes over the process.
        var identity = new PostmasterIdentity(platform.ReadIdentity(process), clusterDirectory);
        // The observer owns and disposes the process from here on, and it drains both output
        // streams so a chatty postmaster cannot block on a full pipe.
        var exited = ObserveExitAsync(process, output);

        var connectionString = new NpgsqlConnectionStringBuilder
        {
            Host = scratch, Port = Port, Database = "postgres", Username = User,
            SslMode = SslMode.Disable, GssEncryptionMode = GssEncryptionMode.Disable,
        }.ConnectionString;
        // A failure while the postmaster is still running stops it before rethrowing, so no orphan
        // is left holding the socket. If it already exited, the exit reason is the error and there
        // is nothing to stop.
        try { await ProbeAsync(connectionString, exited, token).ConfigureAwait(false); }
        catch (Exception) when (!exited.IsCompleted)
        {
            // CancellationToken.None is used so the stop still runs when the failure was the
            // caller's own cancellation.
            await platform.StopPostmasterAsync(identity, CancellationToken.None).ConfigureAwait(false);
            Console.Error.WriteLine($"PostgreSQL native output after the failed readiness probe: {output}");
            throw;
        }

        Guid lease = Guid.NewGuid();
        return new RunningPostmaster(lease, connectionString, exited,
            stopToken => platform.StopPostmasterAsync(identity, stopToken));
    }

    /// <summary>Stops an orphaned postmaster left in the cluster directory. No-op when there is no pidfile.</summary>
    internal virtual async Task CleanOrphanAsync(string clusterDirectory, CancellationToken token)
    {
        var pidFile = Path.Combine(clusterDirectory, "postmaster.pid");
        if (!File.Exists(pidFile)) return;
        var fields = File.ReadAllLines(pidFile);
        // Line one must be a positive process id and line three the start time in Unix seconds.
        // The start time pairs with the id so a reused process id is not mistaken for the old
        // postmaster.
        if (fields.Length < 3 || !int.TryParse(fields[0], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var processId) || processId <= 0
            || !long.TryParse(fields[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var start))
        {
            // Not ours to clean: a foreign or corrupt pidfile is never deleted and never signalled.
            throw new ClusterToolException("orphan cleanup", $"{pidFile} is malformed, so it was left alone", null);
        }
        // Both sides are made full paths so a relative or differently spelled path naming the same
        // directory still compares equal.
        if (!string.Equals(Path.GetFullPath(fields[1]), Path.GetFullPath(clusterDirectory), StringComparison.Ordinal))
        {
            // postmaster.pid names its own data directory: one naming another directory is left alone.
            throw new ClusterToolException("orphan cleanup", $"{pidFile} names the data directory {fields[1]}, not the owned cluster, so it was left alone", null);
        }
        var identity = new PostmasterIdentity(new ProcessIdentity(processId, DateTimeOffset.FromUnixTimeSeconds(start).UtcTicks), clusterDirectory);
        try
        {
            // Only a process matching both id and start time is signalled; a missing match means
            // the postmaster is already gone.
            using (var live = platform.OpenMatchingProcess(identity.Process))
            {
                if (live is not null) await platform.StopPostmasterAsync(identity, token).ConfigureAwait(false);
            }
            // The pidfile is removed only once the process is gone.
            using (var still = platform.OpenMatchingProcess(identity.Process))
            {
                if (still is not null)
                    throw new ClusterToolException("orphan cleanup", $"process {processId} is live again, so {pidFile} was left alone", null);
            }
        }
        catch (PostgreSqlInlineException exception) { throw new ClusterToolException("orphan cleanup", exception.Error.Message, exception); }
        catch (IOException exception) { throw new ClusterToolException("orphan cleanup", exception.Message, exception); }
        // Deletion happens only after the second lookup confirms no matching process, and is
        // skipped whenever anything above throws.
        File.Delete(pidFile);
    }

    /// <summary>Removes a cluster or staging directory.</summary>
    internal virtual void RemoveDirectory(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }

    /// <summary>Captures the tool output and treats anything but exit zero as a failure.</summary>
    private async Task RunToolAsync(string stage, string executable, IReadOnlyList<string> arguments, string workingDirectory, CancellationToken token)
    {
        using var process = platform.StartProcess(executable, arguments, workingDirectory);
        var output = new OutputTail();
        // Both streams are read from the start, before waiting on exit, so a tool that fills a
        // pipe buffer cannot deadlock against the wait.
        var reading = Task.WhenAll(output.ReadAsync(process.StandardOutput), output.ReadAsync(process.StandardError));
        try { await process.WaitForExitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // On cancellation the child is terminated with CancellationToken.None so the kill
            // itself is not cancelled, then the cancellation propagates.
            await platform.TerminateChildAsync(process, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        // Output is awaited after exit so the error message carries the final lines the tool
        // wrote.
        await reading.ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new ClusterToolException(stage, $"{Path.GetFileName(executable)} exited with code {process.ExitCode}: {output}", null);
    }

    private static async Task<PostmasterExit> ObserveExitAsync(Process process, OutputTail output)
    {
        using (process)
        {
            var reading = Task.WhenAll(output.ReadAsync(process.StandardOutput), output.ReadAsync(process.StandardError));
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            await reading.ConfigureAwait(false);
            return new PostmasterExit(process.ExitCode, $"postgres (process {process.Id}) exited with code {process.ExitCode}: {output}");
        }
    }

    /// <summary>Retries <c>SELECT 1</c> until the server answers it or the postmaster exits. <c>pg_isready</c>
    /// only proves connection acceptance, not that the server has finished recovery and opened for queries.</summary>
    private static async Task ProbeAsync(string connectionString, Task<PostmasterExit> exited, CancellationToken token)
    {
        // Pooling is off so every attempt opens a fresh physical connection rather than reusing a
        // pooled one from before the server was ready.
        var probeConnectionString = new NpgsqlConnectionStringBuilder(connectionString)
        {
            Pooling = false,
        }.ConnectionString;
        var socketResets = 0;
        while (true)
        {
            // Checked before each attempt so a postmaster that has died fails the probe with its
            // exit code and output instead of looping until the token fires.
            if (exited.IsCompleted)
                throw new ClusterToolException("postmaster start", (await exited).Reason, null);
            try
            {
                await using var connection = new NpgsqlConnection(probeConnectionString);
                await connection.OpenAsync(token).ConfigureAwait(false);
                await using var command = new NpgsqlCommand("SELECT 1", connection);
                await command.ExecuteScalarAsync(token).ConfigureAwait(false);
                return;
            }
            catch (Npgsql.PostgresException exception) when (exception.SqlState != "57P03")
            {
                throw new ClusterToolException("readiness probe", $"{exception.SqlState}: {exception.MessageText}", exception);
#pragma warning disable CA1031
            }
            catch (System.Net.Sockets.SocketException)
            {
                // ECONNREFUSED in the few milliseconds between socket bind and the listen(2) call. That is an ordinary
                // startup race, but never opens an unbounded loop over a permanent failure.
                if (++socketResets is >= 50) throw;
            }
            catch (Exception exception) when (exception is Npgsql.NpgsqlException or IOException)
            {
                // Startup refusals and resets before recovery has ended. The loop remains bounded by postmaster exit
                // detection and the token.
                socketResets = 0;
            }
#pragma warning restore CA1031
            // At 100 ms per attempt, 50 consecutive socket refusals allow roughly five seconds
            // before giving up.
            await Task.Delay(ProbeInterval, token).ConfigureAwait(false);
        }
    }

    /// <summary>A bounded tail, enough for diagnostics without buffering an unbounded tool transcript.</summary>
    private sealed class OutputTail
    {
        private const int Lines = 20;
        private readonly Queue<string> lines = [];

        internal async Task ReadAsync(StreamReader reader)
        {
            while (true)
            {
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line is null) break;
                if (line.Length is 0) continue;
                // Both stdout and stderr readers append concurrently, so the queue is locked;
                // ToString locks too because it can run while reading continues.
                lock (lines)
                {
                    // At most 20 lines are kept; the oldest is dropped once the queue is full.
                    // Blank lines are skipped so they do not push out useful ones.
                    if (lines.Count == Lines) lines.Dequeue();
                    lines.Enqueue(line);
                }
            }
        }

        public override string ToString()
        {
            lock (lines) return lines.Count is 0 ? "no output" : string.Join(" | ", lines);
        }
    }

    /// <summary>Double-quoted with embedded quotes doubled: a bare path containing commas would be read as more than
    /// one directory list element.</summary>
    private static string QuoteDirectoryListElement(string directory) =>
        "\"" + directory.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}

/// <summary>A native tool failed at the named stage.</summary>
internal sealed class ClusterToolException : Exception
{
    /// <summary>
    /// Empty unless the stage constructor is used.
    /// </summary>
    public string Stage { get; } = "";

    public ClusterToolException() { }

    public ClusterToolException(string message) : base(message) { }

    public ClusterToolException(string message, Exception innerException) : base(message, innerException) { }

    public ClusterToolException(string stage, string reason, Exception? innerException = null) : base(reason, innerException)
    {
        Stage = stage;
    }
}
