/*
 * Wraps one loaded plugin generation's entry point with health and retirement state, and gives
 * plugins generation-bound wrappers around host file access, folder picking and folder reveal.
 * Retirement can be started by any number of callers, but only the first one that finds no attempt
 * running drives RetireCoreAsync. The others share that attempt's pair of completion sources: one
 * signals that teardown has started, the other that release and unload observation are done.
 * RequestRetirement replaces a faulted pair so that a later BeginRetirementAsync can try again.
 * Each wrapper runs its host call inside a PluginOwnedOperation built from the generation lifetime
 * and passes that operation's token down.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.Loader;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Settings;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
namespace Taldenix.Agent.Host.Core.Plugins;
internal sealed class PluginHostedGeneration
    {
        private readonly IHostedEntry entry;
        private readonly IUICleanup uiCleanup;
        private readonly GenerationUnloadMonitor unloads;
        private readonly CoreSettings settings;
        /// <summary>
        /// Lock object guarding retired, armed and retiring, so choosing an attempt owner and
        /// resetting a faulted attempt cannot interleave.
        /// </summary>
        private readonly object attempts = new();
        /// <summary>
        /// Completes when the current attempt has released the entry. It is faulted when that
        /// attempt fails.
        /// </summary>
        private TaskCompletionSource retired = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set once teardown has been started, or once reading the timeout has failed.
        /// BeginRetirementAsync waits only for this signal, not for the whole teardown.
        /// </summary>
        private TaskCompletionSource armed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// True once an owner has been chosen for the current attempt. Only RequestRetirement
        /// clears it, and only after a faulted attempt.
        /// </summary>
        private bool retiring;
        /// <summary>
        /// The three int fields below are 0/1 flags accessed through Volatile. No shown code ever
        /// writes them back to 0.
        /// </summary>
        private int retirementRequested;
        private int shutdownRequested;
        private int healthy;
        public PluginHostedGeneration(
            CandidateKey candidate,
            PluginManifest manifest,
            ImmutableArray<PluginHostedGeneration> parents,
            PluginStartupLayoutBlueprint layout,
            PluginGenerationLifetime lifetime,
            IHostedEntry entry,
            IUICleanup uiCleanup,
            GenerationUnloadMonitor unloads,
            CoreSettings settings)
        {
            this.entry = entry;
            this.uiCleanup = uiCleanup;
            this.unloads = unloads;
            this.settings = settings;
            Candidate = candidate;
            Manifest = manifest;
            Parents = parents;
            Lifetime = lifetime;
            Layout = layout;
        }

        internal CandidateKey Candidate { get; }
        internal PluginManifest Manifest { get; }
        internal ImmutableArray<PluginHostedGeneration> Parents { get; private set; }
        internal ImmutableArray<Assembly> Exports => entry.Exports;
        internal CoreServiceRegistration CoreServices => entry.CoreServices;
        internal CoreInitializationGroup? CoreInitialization { get; set; }
        internal bool RetirementRequested => Volatile.Read(ref retirementRequested) != 0;
        /// <summary>
        /// A generation stays unhealthy from the moment retirement is requested, even if
        /// MarkHealthy was called earlier.
        /// </summary>
        internal bool IsHealthy =>
            Volatile.Read(ref healthy) != 0 && !RetirementRequested && !Lifetime.IsFenced;

        internal void MarkHealthy() => Volatile.Write(ref healthy, 1);
        /// <summary>
        /// Sets the flags before taking the lock. An attempt that is still running or has succeeded
        /// is kept, so later BeginRetirementAsync calls join it. Only a faulted attempt is swapped
        /// for a fresh pair of completion sources with retiring cleared.
        /// </summary>
        internal void RequestRetirement(bool applicationShutdown)
        {
            // The shutdown flag is sticky. A later BeginRetirementAsync called with false still
            // retires in shutdown mode.
            if (applicationShutdown) Volatile.Write(ref shutdownRequested, 1);
            Volatile.Write(ref retirementRequested, 1);
            lock (attempts)
            {
                if (retired.Task.IsFaulted)
                {
                    retired = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    armed = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    retiring = false;
                }
            }
        }
        /// <summary>
        /// Replaces Parents with an empty array, so this generation no longer references its parent
        /// generations.
        /// </summary>
        internal void ReleaseBindings() => Parents = ImmutableArray<PluginHostedGeneration>.Empty;

        internal PluginGenerationLifetime Lifetime { get; }
        internal PluginStartupLayoutBlueprint Layout { get; }
        internal WeakReference? UnloadObservation { get; private set; }
        internal Task<bool>? Collected { get; private set; }
        internal ImmutableArray<string> SharedAssemblies => entry.SharedAssemblies;
        internal AssemblyLoadContext? LoadContext => entry.LoadContext;
        internal string PackageDirectory => Candidate.SourceLocation;

        internal Task<PublishedPluginGeneration> InitializeAsync(CancellationToken cancellationToken) =>
            entry.InitializeAsync(Candidate, cancellationToken);

        internal bool IsExtension => entry is ExtensionEntrypoint;

        /// <summary>
        /// Only extension entry points take a crash handler. For any other entry the call does
        /// nothing.
        /// </summary>
        internal void SetCrashHandler(Action<string> handler)
        {
            if (entry is ExtensionEntrypoint extension) extension.CrashHandler = handler;
        }

        /// <summary>
        /// The outer task completes once the attempt is armed. The returned inner task completes
        /// when release finishes. Example: two concurrent callers both read the same pair; the
        /// first sees retiring false and becomes owner, the second does not; both await the same
        /// armed task and receive the same retired task.
        /// </summary>
        internal async Task<Task> BeginRetirementAsync(bool applicationShutdown = false)
        {
            TaskCompletionSource attemptArmed;
            TaskCompletionSource attemptRetired;
            bool owner;
            lock (attempts)
            {
                attemptArmed = armed;
                attemptRetired = retired;
                owner = !retiring;
                retiring = true;
            }
            // Started without awaiting. RetireCoreAsync reports failure by faulting attemptRetired
            // rather than throwing to this caller.
            if (owner) _ = RetireCoreAsync(applicationShutdown || Volatile.Read(ref shutdownRequested) != 0, attemptArmed, attemptRetired);
            await attemptArmed.Task.ConfigureAwait(false);
            return attemptRetired.Task;
        }

        /// <summary>
        /// Reads the timeout, starts entry teardown, arms waiters, awaits teardown, then releases
        /// the UI for the load context. After that it releases the entry and hands any weak
        /// reference to the unload monitor.
        /// </summary>
        private async Task RetireCoreAsync(
            bool applicationShutdown,
            TaskCompletionSource attemptArmed,
            TaskCompletionSource attemptRetired)
        {
            try
            {
                TimeSpan timeout;
                // If reading the timeout fails, waiters are armed anyway so BeginRetirementAsync
                // returns. The rethrow then reaches the outer catch, which faults the retired
                // task.
                try { timeout = await settings.ReadPluginRetirementTimeoutAsync(default).ConfigureAwait(false); }
                catch { attemptArmed.TrySetResult(); throw; }
                Task teardown = entry.RetireAsync(timeout, applicationShutdown);
                // Armed after RetireAsync has returned its task, so callers resume while teardown
                // may still be running.
                attemptArmed.TrySetResult();
                await teardown.ConfigureAwait(false);
                // UI cleanup runs only when the entry exposes a load context, and only after
                // teardown has completed.
                if (entry.LoadContext is { } context)
                    await uiCleanup.ReleaseAsync(context, CancellationToken.None).ConfigureAwait(false);
                // UnloadObservation is set before Collected. When Release returns null, Collected
                // stays null and no unload is observed.
                UnloadObservation = entry.Release();
                WeakReference? observation = UnloadObservation;
                if (observation is { })
                    Collected = unloads.Observe(Candidate.PluginId, Candidate.Version, Lifetime.GenerationId, observation);
                attemptRetired.TrySetResult();
            }
            catch (Exception failure)
            {
                Lifetime.Record(LogEventLevel.Error, "Retirement", "PluginManager", "ReleaseGeneration", "Failed", error: failure);
                attemptRetired.TrySetException(new InvalidOperationException($"Plugin generation release failed {ExceptionLogText.Cause(failure)}"));
            }
        }
    }

/// <summary>
/// Exception carrying the discovery problems that made a package fail preflight.
/// </summary>
internal sealed class PluginPreflightException(ImmutableArray<PluginDiscoveryProblem> problems)
    : InvalidOperationException("The plugin package failed preflight.")
{
    internal ImmutableArray<PluginDiscoveryProblem> Problems { get; } = problems;

    internal static void Log(
        CandidateKey? candidate,
        ImmutableArray<PluginDiscoveryProblem> problems,
        string operation)
    {
        // With a default or empty array the fixed text is logged. Otherwise each problem becomes
        // "code: message (location)" and the entries are joined with "; ", e.g. two problems give
        // "A: x (p); B: y (q)".
        var reasons = problems.IsDefaultOrEmpty
            ? "no problem was reported"
            : string.Join("; ", problems.Select(problem =>
                $"{problem.Code}: {problem.Message} ({problem.SourceLocation})"));
        // A null candidate logs null for PluginId and Version rather than throwing.
        Serilog.Log.ForContext("PluginId", candidate?.PluginId).Error(
            "Plugin {PluginId} {Version} failed preflight during {Operation} and was rejected: {Reasons}",
            candidate?.PluginId, candidate?.Version, operation, reasons);
    }
}

/// <summary>
/// Decorates the host IFileAccess so that every scope it resolves is wrapped in OwnedScope and
/// bound to the generation.
/// </summary>
internal sealed class PluginGenerationFileAccess(IFileAccess host, PluginGenerationLifetime generation) : IFileAccess
{
    public Task<IFileScope> ForProjectAsync(Guid projectId, CancellationToken cancellationToken = default) =>
        ResolveAsync(token => host.ForProjectAsync(projectId, token), cancellationToken);

    public Task<IFileScope> ForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        ResolveAsync(token => host.ForSessionAsync(sessionId, token), cancellationToken);

    public Task<IFileScope> ForWorkerAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        ResolveAsync(token => host.ForWorkerAsync(workerId, token), cancellationToken);

    /// <summary>
    /// Unlike the other resolvers, the host result is bound without a null check.
    /// </summary>
    public async Task<IFileScope> ForApplicationAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return BindScope(await host.ForApplicationAsync(operation.Token).ConfigureAwait(false), generation);
    }

    /// <summary>
    /// A null scope from the host passes through as null. Any other scope is wrapped.
    /// </summary>
    private async Task<IFileScope?> ResolveAsync(
        Func<CancellationToken, Task<IFileScope?>> resolve,
        CancellationToken cancellationToken)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        var scope = await resolve(operation.Token).ConfigureAwait(false);
        return scope is null ? null : BindScope(scope, generation);
    }

    internal static IFileScope BindScope(
        IFileScope scope,
        PluginGenerationLifetime generation) => new OwnedScope(scope, generation);

    /// <summary>
    /// Forwards each scope member through RunAsync, so every host file call runs under a
    /// generation-owned operation.
    /// </summary>
    private sealed class OwnedScope(
        IFileScope scope,
        PluginGenerationLifetime generation) : IFileScope
    {
        public Task<FileScopeSnapshot> GetSnapshotAsync(
            CancellationToken cancellationToken = default) => RunAsync(scope.GetSnapshotAsync, cancellationToken);
        public Task<FileEntry> GetInfoAsync(
            string path,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.GetInfoAsync(path, token), cancellationToken);
        public Task<FileInspection> InspectAsync(
            string path,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.InspectAsync(path, token), cancellationToken);
        public Task<IReadOnlyList<FileEntry>> ListAsync(
            string directory,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.ListAsync(directory, token), cancellationToken);
        public Task<Stream> OpenReadAsync(
            string path,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.OpenReadAsync(path, token), cancellationToken);
        public Task WriteAsync(
            string path,
            Stream content,
            FileWriteOptions? options = null,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.WriteAsync(path, content, options, token), cancellationToken);
        public Task WriteAsync(
            string path,
            ReadOnlyMemory<byte> content,
            FileWriteOptions? options = null,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.WriteAsync(path, content, options, token), cancellationToken);
        public Task CreateDirectoryAsync(
            string path,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.CreateDirectoryAsync(path, token), cancellationToken);
        public Task<ConditionalWriteBatchResult> WriteConditionalBatchAsync(
            IReadOnlyList<ConditionalFileWrite> writes,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.WriteConditionalBatchAsync(writes, token), cancellationToken);
        public Task<FileOperationOutcome> MoveAsync(
            string source,
            string destination,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.MoveAsync(source, destination, token), cancellationToken);
        public Task<FileOperationOutcome> CopyAsync(
            string source,
            string destination,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.CopyAsync(source, destination, token), cancellationToken);
        public Task<FileOperationOutcome> SetModeAsync(
            string path,
            UnixFileMode mode,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.SetModeAsync(path, mode, token), cancellationToken);
        public Task<FileOperationOutcome> MoveToTrashAsync(
            string path,
            CancellationToken cancellationToken = default) => RunAsync(token => scope.MoveToTrashAsync(path, token), cancellationToken);
        /// <summary>
        /// Checks the fence after the operation exists but before asking the host for a watch. The
        /// new watch is wrapped and must be accepted by TryOwnResource, or it is rejected as
        /// retiring.
        /// </summary>
        public async Task<IFileWatch> WatchAsync(
            FileWatchRequest request,
            CancellationToken cancellationToken = default)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            generation.ThrowIfFenced();
            var watch = await scope.WatchAsync(request, operation.Token).ConfigureAwait(false);
            OwnedWatch? owned = null;
            try
            {
                owned = new OwnedWatch(watch, generation);
                if (!generation.TryOwnResource(owned))
                    throw new InvalidOperationException("The plugin generation is retiring.");
                return owned;
            }
            catch
            {
                // If the wrapper was never built, the raw host watch is disposed. Otherwise
                // disposing the wrapper disposes the host watch.
                if (owned is null) await watch.DisposeAsync().ConfigureAwait(false);
                else await owned.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// The operation is disposed only after the awaited call finishes, so it spans the whole
        /// host call rather than just its start.
        /// </summary>
        private async Task<T> RunAsync<T>(
            Func<CancellationToken, Task<T>> run,
            CancellationToken cancellationToken)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            return await run(operation.Token).ConfigureAwait(false);
        }

        private async Task RunAsync(
            Func<CancellationToken, Task> run,
            CancellationToken cancellationToken)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            await run(operation.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The snapshot is forwarded without an owned operation. Subscriptions go through
    /// PluginSubscription under the "Files.Changed" name, and the host receives the wrapped
    /// callback, never the plugin's own.
    /// </summary>
    private sealed class OwnedWatch(IFileWatch watch, PluginGenerationLifetime generation) : IFileWatch
    {
        public Task<FileWatchSnapshot> GetSnapshotAsync(
            CancellationToken cancellationToken = default) =>
            watch.GetSnapshotAsync(cancellationToken);

        public ValueTask<IPluginRegistration> SubscribeAsync(
            Func<FileWatchChanged, CancellationToken, ValueTask> callback,
            CancellationToken cancellationToken = default) =>
            PluginSubscription<FileWatchChanged>.SubscribeAsync(
                generation,
                "Files.Changed",
                "HostFileAccess",
                async (wrapped, token) => await watch.SubscribeAsync(wrapped, token).ConfigureAwait(false),
                callback,
                cancellationToken);

        public ValueTask DisposeAsync() => watch.DisposeAsync();
    }
}

/// <summary>
/// Runs under an operation with no cancellation token. When a headless presentation is registered
/// it throws before the file picker is resolved.
/// </summary>
internal sealed class PluginGenerationFolderPicker(
    IServiceProvider services,
    PluginGenerationLifetime generation) : IFolderPicker
{
    public async Task<string?> PickFolderAsync(string title)
    {
        using var operation = new PluginOwnedOperation(generation, CancellationToken.None);
        if (services.GetService<Headless.HeadlessPresentation>() is not null)
            throw new InvalidOperationException(
                "Choosing a folder needs a window; this Harness runs headless. Choose it from a remote device instead.");
        // IFilePicker is resolved from the provider on every call, not captured.
        return await services.GetRequiredService<IFilePicker>().PickFolderAsync(title).ConfigureAwait(false);
    }
}

/// <summary>
/// Forwards to the IFolderReveal resolved from the provider on each call. The reveal call runs
/// under a generation-owned operation.
/// </summary>
internal sealed class PluginGenerationFolderReveal(
    IServiceProvider services,
    PluginGenerationLifetime generation) : IFolderReveal
{
    public async Task RevealAsync(string path, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await services.GetRequiredService<IFolderReveal>().RevealAsync(path, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Read without an owned operation, so it is not tied to the generation's lifetime.
    /// </summary>
    public string ActionLabel => services.GetRequiredService<IFolderReveal>().ActionLabel;
}
