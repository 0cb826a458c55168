/*
 * Serves two roles for sandboxed processes: one class receives and serves the output of a process
 * whose output is not kept, and the other launches a sandboxed process. The output class throws
 * away every byte it is given and answers every read as Unavailable. It still counts channel
 * endings, so its availability turns Closed and subscribers get a new snapshot after each ending.
 * The starter checks the request against the platform's capabilities and resolves a temporary
 * directory, a data-store denial list and a path environment. It then hands these to the caller's
 * start delegate and tracks the new process in its catalog. It waits for startup, and if startup
 * fails or is cancelled it stops and disposes the process. Two static factories build the resolver
 * delegates from a scope authority.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

internal sealed class DisabledProcessOutput
    : IProcessOutputSink, Taldenix.Agent.Host.Core.Agent.IProcessOutput
{
    /// <summary>
    /// This text is attached to every read result and every availability snapshot.
    /// </summary>
    internal const string Diagnostic = "Output replay is disabled for this process.";
    private readonly int channelCount;
    private int endedChannels;
    private bool failed;
    /// <summary>
    /// Goes up by one on each channel ending, starting at zero, so subscribers can put snapshots in
    /// order.
    /// </summary>
    private long revision;
    private readonly Lock gate = new();
    /// <summary>
    /// Publishes one availability snapshot after each channel ending.
    /// </summary>
    private readonly ChangeFeed<BackgroundOutputAvailability> closures =
        new("BackgroundOutput.OutputReady", nameof(DisabledProcessOutput), Log.Logger);

    internal DisabledProcessOutput(Guid processId, int channelCount)
    {
        if (processId == Guid.Empty)
            throw new ArgumentException("A process identity is required.", nameof(processId));
        // A count of zero would make Closed true from the start, because no endings would equal
        // zero channels.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channelCount);
        Key = new CoreProcessKey(processId);
        this.channelCount = channelCount;
    }

    public CoreProcessKey Key { get; }
    public Task<BackgroundOutputAvailability> GetAvailabilityAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Taking the snapshot under the gate keeps the revision and the Closed flag consistent
        // with each other.
        lock (gate) return Task.FromResult(Snapshot());
    }

    public ValueTask<IChangeSubscription> SubscribeAsync(
        Func<BackgroundOutputAvailability, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => closures.SubscribeAsync(callback, cancellationToken);

    public Task<BackgroundOutputRead> ReadAsync(
        string? cursor = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every read reports Unavailable with no bytes, whatever the cursor; the closed flag
        // still follows channel endings.
        lock (gate) return Task.FromResult(new BackgroundOutputRead(
            BackgroundOutputStatus.Unavailable,
            ReadOnlyMemory<byte>.Empty,
            default, null, null,
            Closed: Closed,
            Diagnostic: Diagnostic));
    }

    /// <summary>
    /// Bytes are dropped and the revision does not change, so only channel endings change
    /// availability.
    /// </summary>
    public void Append(BackgroundOutputChannel channel, ReadOnlySpan<byte> bytes) { }

    public void EndChannel(Exception? error)
    {
        BackgroundOutputAvailability snapshot;
        lock (gate)
        {
            // With two channels, the first call gives revision 1 and not closed; the second gives
            // revision 2 and closed.
            endedChannels++; failed |= error is not null; revision++; snapshot = Snapshot();
        }

        // The snapshot is sent outside the lock and the send is not awaited, so subscriber
        // callbacks never run while the gate is held.
        _ = closures.SendAsync(snapshot);
    }

    /// <summary>
    /// Closed only when every channel has ended, whether cleanly or with an error; with two
    /// channels, one end leaves it open.
    /// </summary>
    private bool Closed => endedChannels == channelCount;
    private BackgroundOutputAvailability Snapshot()
        => new(
            (BackgroundResourceKey)Key, revision, OperationSupport.Supported, false, null, null,
            Closed: Closed, Diagnostic: Diagnostic);
}

/// <summary>The sole path that turns request policy into process-creation facts.</summary>
internal sealed class SandboxedProcessStarter(
    int endedProcessCapacity,
    ProcessPathEnvironment? pathEnvironment,
    Func<HostScopeTarget, CancellationToken, Task<string?>>? scopeTemporaryDirectory,
    Func<CancellationToken, Task<DataStoreDenial?>>? dataStores)
{
    private readonly ProcessPathEnvironment? pathEnvironment = pathEnvironment;
    private readonly Func<HostScopeTarget, CancellationToken, Task<string?>>?
        scopeTemporaryDirectory = scopeTemporaryDirectory;
    private readonly Func<CancellationToken, Task<DataStoreDenial?>>? dataStores = dataStores;
    /// <summary>
    /// This catalog is sized by endedProcessCapacity and is exposed read-only through Processes.
    /// </summary>
    private readonly ProcessCatalog processes = new(endedProcessCapacity);

    internal IProcessCatalog Processes => processes;

    internal async Task<IManagedProcessSession> StartAsync(
        SandboxProcessRequest request,
        SandboxCapabilities capabilities,
        string levelUnsupported,
        Func<string?, DataStoreDenial?, ProcessPathResult?, CancellationToken,
            Task<IStartingProcess>> start,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Policy);
        // Rejects the request, reporting it under the name "request", when its output retention
        // does not fit its IO mode.
        ProcessOutputRetentionRule.Require(
            request.IoMode, request.OutputRetention, nameof(request));
        cancellationToken.ThrowIfCancellationRequested();
        if (!capabilities.IsAvailable) throw new PlatformNotSupportedException(capabilities.UnavailableReason);
        // A template such as "Level {level} unsupported" with the level ReadOnly becomes "Level
        // ReadOnly unsupported".
        if (!capabilities.SupportedLevels.Contains(request.Policy.SandboxLevel))
            throw new NotSupportedException(levelUnsupported.Replace(
                "{level}", request.Policy.SandboxLevel.ToString(), StringComparison.Ordinal));
        // An explicit temporary directory wins; otherwise only session and worker scopes get
        // a scope folder, and a missing resolver gives null.
        var temporaryDirectory = request.TemporaryDirectory
            ?? (request.Scope is { Kind: HostScopeKind.Session or HostScopeKind.Worker }
                    && scopeTemporaryDirectory is not null
                ? await scopeTemporaryDirectory(request.Scope, cancellationToken).ConfigureAwait(false)
                : null);
        // Read-only processes get no data-store denial list; other levels query it when a source is
        // configured.
        var denial = request.Policy.SandboxLevel != CommandSandboxLevel.ReadOnly && dataStores is not null
            ? await dataStores(cancellationToken).ConfigureAwait(false) : null;
        // Waits for the path environment to be ready, so every process starts with a resolved
        // path, or with null when no environment is configured.
        var path = pathEnvironment is null ? null
            : await pathEnvironment.WaitAsync(cancellationToken).ConfigureAwait(false);
        var process = await start(temporaryDirectory, denial, path, cancellationToken).ConfigureAwait(false);
        // Tracking happens before the startup wait, so the catalog also records processes that
        // fail during startup; the process takes ownership of the exit observation the catalog
        // returns.
        process.OwnExitObservation(await processes.TrackAsync(process, request.Scope, request.Executable).ConfigureAwait(false));
        try
        {
            await process.Startup.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Startup can finish at the same moment the token is cancelled; this check makes
            // cancellation take priority.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            // Dispose runs even if the stop throws, and the original exception is then rethrown.
            try { await process.ForceStopAsync(CancellationToken.None).ConfigureAwait(false); }
            finally { await process.DisposeAsync().ConfigureAwait(false); }
            throw;
        }
        return process;
    }

    internal static Func<HostScopeTarget, CancellationToken, Task<string?>>
        ScopeTemporaryDirectories(Taldenix.Agent.Host.Core.Session.HostScopeAuthority authority)
    {
        ArgumentNullException.ThrowIfNull(authority);
        return async (target, cancellationToken) =>
        {
            var scope = authority.GetScope(target);
            // A scope the authority does not know gives no directory, so the process starts
            // without a scope temporary directory.
            if (scope is null) return null;
            var root = (await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).WorkingDirectory;
            // A working directory of /work/s1 that exists gives /work/s1/tmp; the tmp folder
            // itself is neither checked nor created.
            return root is not null && Directory.Exists(root) ? Path.Combine(root, "tmp") : null;
        };
    }

    internal static Func<CancellationToken, Task<DataStoreDenial?>> DataStoreDenials(
        Taldenix.Agent.Host.Core.Session.HostScopeAuthority authority,
        Func<AgentReadScope> reads)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(reads);
        return async cancellationToken =>
        {
            // The read scope is fetched on each call, so every new process sees the current
            // workspace and data store.
            var scope = reads();
            var root = await scope.DataStoreAsync(cancellationToken).ConfigureAwait(false);
            // Collects file roots from every scope the authority currently holds, not only the
            // requesting one.
            var inactiveFiles = authority.Capture().Scopes.Values
                .SelectMany(value => value.Files.Roots).Select(item => item.Path);
            var inactiveWorkspace = (await scope.WorkspaceFoldersAsync(cancellationToken).ConfigureAwait(false)).ToList();
            // Each folder is mapped to its store folder and the headless folder is added; only
            // folders that exist are kept. Duplicates are removed with an ordinal comparison, so
            // paths that differ only in case are both kept.
            var denied = inactiveFiles.Concat(inactiveWorkspace)
                .Select(FeatureDataStore.StoreFolder)
                .Append(scope.HeadlessFolder)
                .Where(Directory.Exists)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return new DataStoreDenial(root, denied);
        };
    }
}
