using System.ComponentModel;
using System.Diagnostics;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Engines;

/// <summary>
/// Runs each engine in its own operating system process. The process is the crash
/// boundary of the design: native driver memory and handles die with it while the host
/// keeps running.
/// </summary>
public sealed class EngineLauncher : IEngineLauncher, IAsyncDisposable
{
    /// <summary>
    /// How long graceful disposal waits for engines to exit on their own before they are
    /// killed. Generous enough not to truncate a draining request, short enough that
    /// orchestration restarts promptly.
    /// </summary>
    public static TimeSpan DisposalGrace { get; } = TimeSpan.FromSeconds(5);

    private readonly string executable;
    private readonly PluginGenerationRegistry owners;
    private readonly IDriverLeases leases;
    private readonly TimeProvider time;
    private readonly ILogger logger;
    private readonly object gate = new();
    private readonly Dictionary<Guid, EngineProcess> running = [];
    private bool disposed;

    /// <summary>
    /// Creates a launcher against the host's layout, generation registry, lease ledger,
    /// and time source.
    /// </summary>
    public EngineLauncher(IAppLayout layout, PluginGenerationRegistry owners, IDriverLeases leases, TimeProvider time, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(layout.EngineHostExecutable);

        executable = layout.EngineHostExecutable;
        this.owners = owners;
        this.leases = leases;
        this.time = time;
        this.logger = logger;
    }

    /// <inheritdoc />
    public Task<IEngineProcess> StartAsync(EngineLaunchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PackageDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.EntryAssembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.EntryType);
        ArgumentNullException.ThrowIfNull(request.Leases);
        // Duplicate lease ids are rejected because settling releases each listed lease once per
        // entry, so a duplicate would be released twice.
        if (request.Leases.Distinct().Count() != request.Leases.Count)
        {
            throw new ArgumentException("A launch request names each lease once.", nameof(request));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Everything the host loads into an engine comes from its owner's own directory,
        // re-derived from the registry at launch and not from the request the caller
        // carries around. The request's directory is checked against it rather than
        // trusted.
        string installed = owners.EngineOwnerDirectory(request.Owner, "core.inference")
            ?? throw new InvalidOperationException(
                $"{request.Owner.PluginId} {request.Owner.Version} generation {request.Owner.GenerationId} " +
                $"is not an active or readying {"core.inference"} generation.");
        // Both sides are resolved with the same path rules and compared ordinally after trimming
        // trailing separators, so "dir" and "dir/" match but differently cased spellings do not.
        string owner = Path.TrimEndingDirectorySeparator(PathRules.Current.Resolve(Path.GetFullPath(installed)));
        // A directory that does not name the installation cannot be allowed to say where
        // things live.
        if (!Path.IsPathFullyQualified(request.PackageDirectory) ||
            !string.Equals(
                owner,
                Path.TrimEndingDirectorySeparator(PathRules.Current.Resolve(request.PackageDirectory)),
                StringComparison.Ordinal))
        {
            throw new ArgumentException("The package directory must be the owner's installed package folder.", nameof(request));
        }
        // The entry type is a type name and the entry assembly is a file. The name is
        // validated against the installed directory rather than against the one in the
        // request.
        if (Path.IsPathRooted(request.EntryAssembly))
        {
            throw new ArgumentException("The entry assembly must be relative to the package directory.", nameof(request));
        }
        string entry = PathRules.Current.Resolve(Path.GetFullPath(Path.Combine(owner, request.EntryAssembly)));
        // The entry must be a file strictly below the owner folder: the folder itself and any
        // "../" escape are both rejected.
        if (string.Equals(entry, owner, StringComparison.Ordinal) ||
            !PathContainment.IsWithin(entry, owner))
        {
            throw new ArgumentException("The entry assembly must resolve inside the package directory.", nameof(request));
        }

        var info = new ProcessStartInfo(executable)
        {
            WorkingDirectory = owner,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        info.ArgumentList.Add(entry);
        info.ArgumentList.Add(request.EntryType);
        info.ArgumentList.Add("agentds-engine/1");

        // The process starts and is added to the running set under the same lock that disposal
        // takes, so an engine either sees the disposed flag and never starts or is in the set that
        // disposal stops.
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            Process process = Process.Start(info)
                ?? throw new InvalidOperationException("The engine host did not start.");
            var snapshot = new EngineProcessSnapshot(
                Guid.NewGuid(),
                process.Id,
                request.Owner,
                request.Purpose,
                time.GetUtcNow(),
                [.. request.Leases]);
            var engine = new EngineProcess(process, snapshot, this);
            running.Add(snapshot.Id, engine);

            logger.Information(
                "Engine {EngineId} started as process {ProcessId} for {PluginId} {Version} generation {GenerationId} ({Purpose})",
                snapshot.Id, snapshot.ProcessId, request.Owner.PluginId, request.Owner.Version,
                request.Owner.GenerationId, request.Purpose);
            // Watching begins only after the engine is registered, so the watcher's removal always
            // finds an entry, even when the process exits at once.
            engine.Watch();
            return Task.FromResult<IEngineProcess>(engine);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<EngineProcessSnapshot> Snapshot()
    {
        lock (gate)
        {
            var snapshots = new List<EngineProcessSnapshot>();
            snapshots.AddRange(running.Values
                .Select(engine => engine.Snapshot)
                .OrderBy(snapshot => snapshot.Started));
            // Snapshots are ordered by start time and copied, so callers can enumerate them
            // without holding the gate.
            return snapshots.AsReadOnly();
        }
    }

    /// <summary>
    /// Stops the host being composed against: asks every engine to exit, waits briefly,
    /// then kills whatever remains, releasing every lease as it settles.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        EngineProcess[] engines;
        lock (gate)
        {
            // Once the flag is set no new engine can start, so the copied array is the complete
            // set to stop; entries may still be removed by their watchers while stopping.
            disposed = true;
            engines = [.. running.Values];
        }

        await Task.WhenAll(engines.Select(engine => engine.StopAsync(DisposalGrace)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Releases a settled engine's leases and drops it from the running set. Called once,
    /// from the process's watcher.
    /// </summary>
    private async Task SettleAsync(EngineProcess engine)
    {
        foreach (DriverLeaseId lease in engine.Snapshot.Leases)
        {
            try
            {
                await leases.ReleaseAsync(lease).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Engine {EngineId} could not release driver lease {Lease}",
                    engine.Snapshot.Id, lease.Value);
            }
        }

        lock (gate)
        {
            running.Remove(engine.Snapshot.Id);
        }
    }

    /// <summary>One running engine process.</summary>
    private sealed class EngineProcess : IEngineProcess, IAsyncDisposable
    {
        /// <summary>How many of the last standard error lines an exit reason quotes.</summary>
        private const int DiagnosticLines = 5;

        private readonly Process process;
        private readonly EngineLauncher owner;
        private readonly TaskCompletionSource<EngineExit> exited;
        private readonly Queue<string> recentErrors;
        private int forced;
        private Task errors;

        public EngineProcess(Process process, EngineProcessSnapshot snapshot, EngineLauncher launcher)
        {
            this.process = process;
            owner = launcher;
            // Continuations run asynchronously so code awaiting Exited does not run inline on the
            // watcher thread.
            exited = new TaskCompletionSource<EngineExit>(TaskCreationOptions.RunContinuationsAsynchronously);
            recentErrors = new Queue<string>();
            errors = Task.CompletedTask;
            Snapshot = snapshot;
        }

        /// <inheritdoc />
        public EngineProcessSnapshot Snapshot { get; }

        /// <inheritdoc />
        public Guid Id => Snapshot.Id;

        /// <inheritdoc />
        public int ProcessId => Snapshot.ProcessId;

        /// <inheritdoc />
        public Stream ProtocolInput => process.StandardInput.BaseStream;

        /// <inheritdoc />
        public Stream ProtocolOutput => process.StandardOutput.BaseStream;

        /// <inheritdoc />
        public Task<EngineExit> Exited => exited.Task;

        /// <summary>Starts observing the error stream and the exit; called exactly once, under the launch lock.</summary>
        public void Watch()
        {
            // The error reader starts first so the watcher's wait has a real task to observe
            // instead of the completed placeholder.
            errors = Task.Run(ReadErrorsAsync);
            _ = Task.Run(WatchAsync);
        }

        public async Task<EngineExit> StopAsync(TimeSpan grace)
        {
            try
            {
                process.StandardInput.Close();
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
            {
                // Already closed, or already gone: there is nothing to tell the child.
            }

            // The grace timer runs on the launcher's time provider, so tests that advance a fake
            // clock also trigger the kill.
            using var limit = new CancellationTokenSource(grace, owner.time);
            try
            {
                // Closing standard input above is the request to exit; only if Exited does not
                // complete within the grace period is the process tree killed.
                await Exited.WaitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (limit.IsCancellationRequested)
            {
                Kill();
            }

            // After a kill this still waits for the watcher, so the returned exit always carries
            // the forced flag and the settled leases.
            return await Exited.ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            // Kill is skipped once Exited has completed; otherwise the process is always forced
            // down before its handle is disposed.
            if (!Exited.IsCompleted)
            {
                Kill();
            }

            await Exited.ConfigureAwait(false);
            process.Dispose();
        }

        private void Kill()
        {
            try
            {
                if (!process.HasExited)
                {
                    // The flag is set before the kill so the watcher, which reads it only after
                    // the process has exited, reports the exit as forced.
                    Interlocked.Exchange(ref forced, 1);
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
                // It exited between the check and the call.
            }
        }

        private async Task WatchAsync()
        {
            await process.WaitForExitAsync().ConfigureAwait(false);

            // Let the stream observer reach its own end-of-stream first: death by signal,
            // a native crash, and a handler that threw after answering still say why,
            // and the host must be able to quote it.
            try
            {
                // The wait is bounded at one second because a grandchild that inherited the error
                // pipe can keep it open after the engine dies; the exit is then reported with
                // whatever lines had arrived.
                await errors.WaitAsync(TimeSpan.FromSeconds(1), owner.time).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Grandchildren holding the descriptors; the reason is what arrived.
            }

            int code = process.ExitCode;
            bool wasForced = Volatile.Read(in forced) != 0;
            string? reason = null;
            // A clean exit with code 0 carries no reason; any non-zero code or forced stop quotes
            // up to the last five error lines joined by " | ".
            if (code != 0 || wasForced)
            {
                string tail;
                lock (recentErrors)
                {
                    // The queue is copied under its own lock because the error reader may still be
                    // appending after the one-second wait has timed out.
                    tail = string.Join(" | ", recentErrors);
                }

                reason = (wasForced
                    ? $"The engine process was stopped by force and exited with code {code}."
                    : $"The engine process exited with code {code}.") + (tail.Length == 0 ? string.Empty : " " + tail);
            }

            var exit = new EngineExit(code, owner.time.GetUtcNow(), wasForced, reason);
            owner.logger.Information(
                "Engine {EngineId} process {ProcessId} exited with code {ExitCode}{Forced}",
                Id, ProcessId, code, wasForced ? " after a forced stop" : string.Empty);
            // Leases are released and the engine leaves the running set before Exited completes,
            // so anyone awaiting Exited sees the leases already back in the ledger and the engine
            // gone from Snapshot.
            await owner.SettleAsync(this).ConfigureAwait(false);
            exited.TrySetResult(exit);
        }

        private Task ReadErrorsAsync() => StandardErrorLog.DrainAsync(
            process.StandardError, owner.logger, $"Engine {Id}", line =>
            {
                // Only the newest DiagnosticLines lines are kept; at the sixth line the oldest is
                // dropped, so the queue never holds more than five.
                lock (recentErrors)
                {
                    recentErrors.Enqueue(line);
                    if (recentErrors.Count > DiagnosticLines)
                    {
                        recentErrors.Dequeue();
                    }
                }
            });
    }
}
