/*
 * Builds the git provisioning inputs for a scope and hosts the background observation objects that
 * the session manager hands out. These include a resource-change view, two output-availability
 * views (one over provider process output, one over native session resources) and a write-only
 * terminal input stream. Every view derives from BackgroundView, which creates a ChangeFeed,
 * registers it with the manager as a background publisher and, on disposal, detaches upstream
 * handlers while holding the roster gate before closing the publisher asynchronously. Upstream
 * events are filtered and turned into feed messages. State is read and changed under
 * Manager.roster.Gate, while awaited calls and feed sends happen after the gate is left.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Reads the target's file-scope snapshot and process policy, widens the policy for host
    /// operations, and passes both to BindProvisioningGitAsync with the remaining arguments
    /// unchanged.
    /// </summary>
    private async Task<ProvisioningGit?> ProvisioningGitAsync(
        HostScopeTarget target,
        ICoreGit coreGit,
        string provisioningRoot,
        IReadOnlyList<string> granted,
        IReadOnlyList<string> repositories,
        bool hostOperation,
        CancellationToken cancellationToken)
    {
        // FileScopeAsync yields the scope object, and that object's snapshot is awaited in turn,
        // so two awaits are chained here.
        FileScopeSnapshot files = await (await FileScopeAsync(target, cancellationToken)
            .ConfigureAwait(false))
            .GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        ExecutionPolicy policy = await ProcessPolicyAsync(target, cancellationToken).ConfigureAwait(false);
        // The widened WritableRoots keeps every root already in the policy and adds each writable
        // scope root after ToolPaths.Real, removing duplicates by ordinal comparison. For example,
        // policy roots [/w] with scope roots /w (writable) and /r (read-only) give [/w] when Real
        // leaves /w as it is.
        if (hostOperation)
        {
            // Host operations drop to the provider's standard sandbox and clear ReadableRoots, so
            // the scope's read restrictions do not apply to them. That sandbox writes the scope's
            // writable folders, which a full-access policy (unconfined) does not list.
            policy = policy with
            {
                SandboxLevel = CommandSandboxLevel.WorkspaceWrite,
                ReadableRoots = null,
                WritableRoots = [.. policy.WritableRoots.Union(files.Roots.Where(root => !root.ReadOnly)
                    .Select(root => ToolPaths.Real(root.Path)), StringComparer.Ordinal)],
            };
        }

        return await BindProvisioningGitAsync(target, coreGit, files, policy,
                provisioningRoot, granted, repositories, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Treats NotSupportedException from the reader as having no repository snapshot and returns
    /// null; any other exception reaches the caller.
    /// </summary>
    private static async Task<GitRepositorySnapshot?> InspectAsync(
        ICoreGit reader, HostScopeTarget target, string folder, CancellationToken cancellationToken)
    {
        try
        {
            return await reader
                .InspectAsync(target, folder, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// A set holding every defined SessionStatus value.
    /// </summary>
    private static readonly IReadOnlySet<SessionStatus> AllWorkerStatuses =
        Enum.GetValues<SessionStatus>().ToHashSet();

    /// <summary>
    /// Strips a leading "refs/heads/" so "refs/heads/main" becomes "main"; "refs/tags/v1" and null
    /// come back unchanged.
    /// </summary>
    private static string? ShortBranch(string? reference) =>
        reference?.StartsWith("refs/heads/", StringComparison.Ordinal) == true
            ? reference["refs/heads/".Length..]
            : reference;

    /// <summary>
    /// A null branch ref yields the phrase "a detached HEAD" in place of a branch name.
    /// </summary>
    private static string BranchName(GitRepositorySnapshot worktree) =>
        ShortBranch(worktree.BranchRef) ?? "a detached HEAD";

    /// <summary>
    /// Base for the observation views: owns the feed and its registration with the manager, and
    /// lets subclasses name the upstream subscriptions to close on disposal.
    /// </summary>
    private abstract class BackgroundView<T> : IAsyncDisposable
    {
        /// <summary>
        /// Handle returned by RegisterBackgroundPublisher; it is handed back to
        /// CloseBackgroundPublisherAsync when the view is disposed.
        /// </summary>
        private readonly SessionObservations.BackgroundEventOwner retirement;
        /// <summary>
        /// Volatile because it is written under the roster gate but read without it, in
        /// SubscribeAsync and in the change handlers.
        /// </summary>
        private volatile bool disposed;

        protected BackgroundView(
            SessionManager manager, string eventName, string publisher)
        {
            Manager = manager;
            Feed = new ChangeFeed<T>(eventName, publisher, Log.Logger);
            // The feed is registered during construction, so a view whose CreateAsync later throws
            // still has a publisher that DisposeAsync retires.
            retirement = manager.RegisterBackgroundPublisher(this, Feed);
        }

        protected SessionManager Manager { get; }
        protected ChangeFeed<T> Feed { get; }
        protected bool Disposed => disposed;

        public async ValueTask<IPluginRegistration> SubscribeAsync(
            Func<T, CancellationToken, ValueTask> callback,
            CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            cancellationToken.ThrowIfCancellationRequested();
            using IDisposable? command = Manager.BeginCommand(false, true);
            // Subscribers receive only what the feed sends after this point; current state comes
            // from the snapshot or availability methods.
            return await Feed.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Only the first call does any work: the disposed flag is set, the subclass detaches and
        /// the lease is dropped under the gate; later calls return at once.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            IChangeSubscription[] released;
            using (Manager.roster.Gate.EnterScope())
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                released = ReleaseUnderLock();
                Manager.observations.RemoveLease(this);
            }

            // The publisher and the released subscriptions are closed only after the gate is left.
            await Manager.CloseBackgroundPublisherAsync(retirement, Feed, released).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs with the roster gate held; implementations unhook their handlers and return the
        /// upstream subscriptions the manager should close.
        /// </summary>
        protected abstract IChangeSubscription[] ReleaseUnderLock();
    }

    /// <summary>
    /// Forwards the manager's background-resource notices that concern one session, with each
    /// snapshot filtered to that session.
    /// </summary>
    private sealed class ResourceObservation : BackgroundView<BackgroundResourceChanged>, IBackgroundResourceObservation
    {
        private readonly Guid? sessionId;

        internal ResourceObservation(SessionManager manager, Guid? sessionId)
            : base(manager, "BackgroundResources.Changed", nameof(ResourceObservation))
        {
            this.sessionId = sessionId;
            // Hooked after the base constructor has registered the feed; ReleaseUnderLock unhooks
            // it.
            manager.observations.BackgroundChanged += OnChanged;
        }

        public async Task<BackgroundResourceSetSnapshot> GetSnapshotAsync(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(Disposed, this);
            using IDisposable? command = Manager.BeginCommand(false, true);
            // Reads current resources from the manager each time, not from anything cached in the
            // feed.
            return await Manager.ReadBackgroundResourcesAsync(sessionId).ConfigureAwait(false);
        }

        private void OnChanged(object? sender, BackgroundNotice notice)
        {
            // Snapshot changes are always forwarded. Other changes are forwarded only if the
            // resource belonged to this session before or after the change, so moves into or out
            // of the session are both seen.
            if (Disposed || (notice.Change.Kind != BackgroundResourceChange.Snapshot
                && !Matches(notice.Before, sessionId) && !Matches(notice.After, sessionId)))
            {
                return;
            }

            // The snapshot is narrowed with FilterBackground, and sessionId is also passed to
            // SendAsync.
            Feed.SendAsync(notice.Change with
            {
                Snapshot = FilterBackground(notice.Change.Snapshot, sessionId),
            }, sessionId);
        }

        protected override IChangeSubscription[] ReleaseUnderLock()
        {
            // This view has no upstream subscriptions of its own, so only the event handler is
            // detached and an empty array is returned.
            Manager.observations.BackgroundChanged -= OnChanged;
            return [];
        }
    }

    /// <summary>
    /// Tracks output availability for one provider process, switching to a stored unavailable value
    /// once the process leaves the catalog.
    /// </summary>
    private sealed class OutputObservation : BackgroundView<BackgroundOutputAvailability>, IBackgroundOutputObservation
    {
        private readonly CoreProcessKey key;
        /// <summary>
        /// Set to null by invalidation or disposal; while null, availability is answered from the
        /// unavailable field.
        /// </summary>
        private IProcessOutput? output;
        private IChangeSubscription? outputSubscription, catalogSubscription;
        /// <summary>
        /// Starts as the availability read at creation and is replaced by the synthetic value built
        /// in InvalidateAsync.
        /// </summary>
        private BackgroundOutputAvailability unavailable;

        private OutputObservation(SessionManager manager, IProcessOutput output, CoreProcessKey key,
            BackgroundOutputAvailability initial) : base(manager, "BackgroundOutput.OutputReady", nameof(OutputObservation))
        {
            this.output = output;
            this.key = key;
            unavailable = initial;
        }

        /// <summary>
        /// Reads the initial availability, then subscribes to output and to the catalog, then
        /// checks the catalog. The check covers a removal that happened before the catalog
        /// subscription existed and so raised no event here.
        /// </summary>
        internal static async Task<OutputObservation> CreateAsync(
            SessionManager manager, IProcessOutput output, CoreProcessKey key)
        {
            BackgroundOutputAvailability initial = await output
                .GetAvailabilityAsync().ConfigureAwait(false);
            OutputObservation observation = new(manager, output, key, initial);
            try
            {
                observation.outputSubscription = manager.RegisterBackgroundSource(await output
                    .SubscribeAsync(observation.OnOutputAsync).ConfigureAwait(false));
                observation.catalogSubscription = manager.RegisterBackgroundSource(await manager
                    .processProvider.Processes.SubscribeAsync(observation.OnCatalogAsync)
                    .ConfigureAwait(false));
                if (await manager.processProvider.Processes.GetOutputAsync(key.ProcessId)
                    .ConfigureAwait(false) is null)
                {
                    await observation.InvalidateAsync().ConfigureAwait(false);
                }
                return observation;
            }
            catch
            {
                // Any failure disposes the half-built observation, releasing its feed
                // registration, before rethrowing.
                await observation.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Captures the output reference under the gate and queries it after leaving the gate; once
        /// the output is cleared, the stored unavailable value is returned without a query.
        /// </summary>
        public async Task<BackgroundOutputAvailability> GetAvailabilityAsync(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using IDisposable? command = Manager.BeginCommand(false, true);
            IProcessOutput? current;
            using (Manager.roster.Gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(Disposed, this);
                current = output;
                if (current is null)
                {
                    return unavailable;
                }
            }

            return await current.GetAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Updates that arrive after invalidation or disposal are dropped, because output is null
        /// by then.
        /// </summary>
        private ValueTask OnOutputAsync(BackgroundOutputAvailability value, CancellationToken cancellationToken)
        {
            using (Manager.roster.Gate.EnterScope())
            {
                if (Disposed || output is null)
                {
                    return ValueTask.CompletedTask;
                }
            }

            Feed.SendAsync(value);
            return ValueTask.CompletedTask;
        }

        private async ValueTask OnCatalogAsync(
            ProcessCatalogChanged change, CancellationToken cancellationToken)
        {
            // Only a removal of this view's own process id invalidates it; every other catalog
            // change is ignored.
            if (change.Kind != BackgroundResourceChange.Removed || change.ProcessId != key.ProcessId)
            {
                return;
            }

            await InvalidateAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Works in two phases around an await. The output is captured under the gate, its
        /// availability is read outside the gate, and the result is committed under the gate only
        /// if the same output is still current.
        /// </summary>
        private async Task InvalidateAsync()
        {
            IProcessOutput? evicted;
            using (Manager.roster.Gate.EnterScope())
            {
                if (Disposed)
                {
                    return;
                }

                evicted = output;
            }

            if (evicted is null)
            {
                return;
            }

            BackgroundOutputAvailability current = await evicted.GetAvailabilityAsync().ConfigureAwait(false);
            // The last real availability is kept but marked unsupported with no cursors; for
            // example, revision 7 is published as revision 8.
            BackgroundOutputAvailability value = current with
            {
                Revision = current.Revision + 1,
                Support = OperationSupport.Unsupported,
                OriginalStartAvailable = false,
                EarliestCursor = null,
                LatestCursor = null,
                Closed = false,
                Diagnostic = "This process output is no longer retained.",
            };
            IChangeSubscription? live;
            using (Manager.roster.Gate.EnterScope())
            {
                // A second invalidation or a disposal that ran during the await finds output
                // changed and returns, so the unavailable value is committed and sent at most
                // once.
                if (Disposed || output != evicted)
                {
                    return;
                }
                unavailable = value;
                output = null;
                live = outputSubscription;
                outputSubscription = null;
            }

            if (live is not null)
            {
                // Only the output subscription is closed here; the catalog subscription stays
                // until disposal.
                await Manager.CloseBackgroundSourceAsync(live).ConfigureAwait(false);
            }
            Feed.SendAsync(value);
        }

        /// <summary>
        /// Hands both subscriptions to the base disposal; output is cleared so later callbacks and
        /// queries stop using it.
        /// </summary>
        protected override IChangeSubscription[] ReleaseUnderLock()
        {
            IChangeSubscription[] subscriptions = [outputSubscription!, catalogSubscription!];
            output = null;
            outputSubscription = catalogSubscription = null;
            return subscriptions;
        }
    }

    /// <summary>
    /// Derives output availability on demand from a native session's resource table, adding a local
    /// revision counter that rises with each signal.
    /// </summary>
    private sealed class NativeOutputObservation
        : BackgroundView<BackgroundOutputAvailability>, IBackgroundOutputObservation
    {
        private readonly NativeSession session;
        private readonly NativeResourceKey key;
        /// <summary>
        /// Starts at zero and is incremented under the gate on every accepted signal.
        /// </summary>
        private long revision;
        /// <summary>
        /// Set once a removal notice arrives; from then on Availability reports no resource and
        /// Signal ignores every later event.
        /// </summary>
        private bool removed;
        private IChangeSubscription? outputSubscription;

        private NativeOutputObservation(SessionManager manager, NativeSession session,
            NativeResourceKey key) : base(manager, "BackgroundOutput.OutputReady", nameof(NativeOutputObservation))
        {
            this.session = session;
            this.key = key;
            // Hooked in the constructor, before CreateAsync subscribes to native output.
            manager.observations.BackgroundChanged += OnChanged;
        }

        internal static async Task<NativeOutputObservation> CreateAsync(
            SessionManager manager, NativeSession session, NativeResourceKey key)
        {
            NativeOutputObservation observation = new(manager, session, key);
            try
            {
                observation.outputSubscription = manager.RegisterBackgroundSource(await session
                    .SubscribeNativeOutputAsync(observation.OnOutputAsync).ConfigureAwait(false));
                return observation;
            }
            catch
            {
                await observation.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Answered synchronously under the gate, since Availability only reads in-memory session
        /// state.
        /// </summary>
        public Task<BackgroundOutputAvailability> GetAvailabilityAsync(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (Manager.BeginCommand(false, true))
            using (Manager.roster.Gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(Disposed, this);
                return Task.FromResult(Availability());
            }
        }

        /// <summary>
        /// Must run under the roster gate. A missing or removed resource is Unsupported, and an
        /// ended runtime is Unavailable. Otherwise support comes from the resource's reported
        /// output support, and the flag after it is true only when that support is Supported and
        /// the resource's start has not been evicted.
        /// </summary>
        private BackgroundOutputAvailability Availability()
        {
            NativeResource? resource = removed ? null :
                session.NativeResources.Resources.GetValueOrDefault(key);
            if (resource is null)
            {
                return new BackgroundOutputAvailability(key, revision,
                    OperationSupport.Unsupported, false, null, null, false, NoNativeResource);
            }
            if (!resource.Live)
            {
                return new BackgroundOutputAvailability(key, revision,
                    OperationSupport.Unavailable, false, null, null, false,
                    "The runtime session that owned this resource has ended.");
            }
            OperationSupport support = NativeSession.ToSupport(resource.Reported.Support.Output);
            return new BackgroundOutputAvailability(key, revision, support,
                support == OperationSupport.Supported && !resource.StartEvicted,
                null, resource.LatestCursor, resource.Finished, resource.Reported.Support.Diagnostic);
        }

        /// <summary>
        /// Native output events carry only a resource key; events for other keys are ignored, and
        /// this path never marks the resource removed.
        /// </summary>
        private ValueTask OnOutputAsync(NativeResourceKey changed, CancellationToken cancellationToken)
        {
            if (changed == key)
            {
                Signal(false);
            }
            return ValueTask.CompletedTask;
        }

        private void OnChanged(object? sender, BackgroundNotice notice)
        {
            // Added notices and notices for other keys are ignored; a Removed notice marks the
            // resource gone, and any other kind only refreshes availability.
            if (notice.Change.Key != key || notice.Change.Kind == BackgroundResourceChange.Added)
            {
                return;
            }
            Signal(notice.Change.Kind == BackgroundResourceChange.Removed);
        }

        /// <summary>
        /// For example, with revision 3 a Removed notice sets removed, raises revision to 4 and
        /// sends an Unsupported value; every later signal returns early, so 4 is the last revision
        /// sent.
        /// </summary>
        private void Signal(bool gone)
        {
            BackgroundOutputAvailability value;
            using (Manager.roster.Gate.EnterScope())
            {
                if (Disposed || removed)
                {
                    return;
                }
                if (gone)
                {
                    removed = true;
                }
                revision++;
                value = Availability();
            }
            Feed.SendAsync(value);
        }

        /// <summary>
        /// Detaches the change handler and returns the native output subscription for the base
        /// class to close.
        /// </summary>
        protected override IChangeSubscription[] ReleaseUnderLock()
        {
            IChangeSubscription? live = outputSubscription;
            outputSubscription = null;
            Manager.observations.BackgroundChanged -= OnChanged;
            return [live!];
        }
    }

    private sealed partial class TerminalAttachment : Stream, IBackgroundTerminalAttachment
    {
        /// <summary>
        /// Guards disposal, drain and entered.
        /// </summary>
        private readonly Lock gate = new();
        /// <summary>
        /// Cancelled when disposal starts and disposed only after in-flight calls have settled.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();
        private SessionManager? manager;
        private CoreProcessKey key;
        /// <summary>
        /// Created at disposal only when entered is above zero, so disposal can wait for calls
        /// already in progress.
        /// </summary>
        private TaskCompletionSource? drain;
        /// <summary>
        /// Non-null once disposal has begun; repeat DisposeAsync calls return this same task, and
        /// CanWrite reports false.
        /// </summary>
        private Task? disposal;
        /// <summary>
        /// Number of operations currently in progress, checked by DisposeAsync to decide whether a
        /// drain is needed.
        /// </summary>
        private int entered;

        public TerminalAttachment(SessionManager manager, CoreProcessKey key)
        {
            this.manager = manager;
            this.key = key;
        }

        public BackgroundResourceKey Key => key;
        /// <summary>
        /// The attachment is its own input stream, so writes to Input go through RunAsync like any
        /// other operation.
        /// </summary>
        public Stream Input => this;
        /// <summary>
        /// The stream is write-only; terminal output is read through separate background output
        /// cursors, as the Read message says.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanWrite
        {
            get
            {
                using (gate.EnterScope())
                {
                    return disposal is null;
                }
            }
        }
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException("Terminal output uses independent background output cursors.");

        /// <summary>
        /// The synchronous Flush and Write block on the asynchronous paths, so every operation
        /// passes through RunAsync.
        /// </summary>
        public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
        public override Task FlushAsync(CancellationToken cancellationToken) =>
            RunAsync((terminal, token) => terminal.Input.FlushAsync(token), cancellationToken);
        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        /// <summary>
        /// Each write is forwarded to the terminal's own Input stream, with the terminal and token
        /// supplied by RunAsync.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
            new(RunAsync((terminal, token) => terminal.Input.WriteAsync(buffer, token).AsTask(), cancellationToken));
        public Task ResizeAsync(TerminalSize size, CancellationToken cancellationToken = default) =>
            RunAsync((terminal, token) => terminal.ResizeAsync(size, token), cancellationToken);

        /// <summary>
        /// The first call records the disposal task, adds a drain if operations are in flight,
        /// drops the lease and starts CloseAsync without awaiting it. The returned task completes
        /// when CloseAsync finishes.
        /// </summary>
        public override ValueTask DisposeAsync()
        {
            TaskCompletionSource completion;
            Task settle;
            using (gate.EnterScope())
            {
                if (disposal is not null)
                {
                    return new(disposal);
                }
                completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
                disposal = completion.Task;
                if (entered > 0)
                {
                    drain = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                // With no operations in flight, settle is already complete and closing proceeds at
                // once.
                settle = drain?.Task ?? Task.CompletedTask;
            }
            manager!.observations.RemoveLease(this);
            _ = CloseAsync(settle, completion);
            GC.SuppressFinalize(this);
            return new(completion.Task);
        }

        private async Task CloseAsync(Task settle, TaskCompletionSource completion)
        {
            try
            {
                // Cancels lifetime before waiting on settle; the token source is disposed only
                // after settle completes.
                await lifetime.CancelAsync().ConfigureAwait(false);
                await settle.ConfigureAwait(false);
                lifetime.Dispose();
                // Calls the base Stream disposal directly; the override below would wait on this
                // same completion and never return.
                base.Dispose(true);
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                // A failure while closing is reported through the task that every DisposeAsync
                // caller receives.
                completion.TrySetException(exception);
            }
        }

        /// <summary>
        /// Synchronous disposal blocks on the asynchronous path, then runs the base Stream
        /// disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            base.Dispose(disposing);
        }
    }
}
