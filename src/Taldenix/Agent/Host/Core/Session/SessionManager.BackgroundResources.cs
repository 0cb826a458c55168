/*
 * Exposes a host's background resources (core processes, logical workers and native resources) so
 * callers can list, observe, read output from and stop them, and wakes sessions waiting on a
 * changed session. Background tracking starts on first use: EnsureBackgroundResourcesAsync
 * subscribes to the process catalog, takes a snapshot and starts the observations, and concurrent
 * callers all await the same start task. Later catalog changes flow through
 * ProcessResourcesChangedAsync into RefreshBackgroundResources, which builds notices under the
 * gate and raises them after releasing it. Access to observations is guarded by roster.Gate, and
 * each public entry point checks the shutdown flag under that gate. Views handed to callers are
 * leased under the gate, which keeps them tracked by the observations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using ILogger = Serilog.ILogger;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>The host service composition uses to create, find, and manage sessions.</summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource {
   /// <summary>
   /// Requests a continuation for each session that waits on the changed one. Example: a changed
   /// session whose Worker originated from P, in a project whose session is Q, wakes P and Q; if Q
   /// is the changed session itself, only P wakes. Worker sessions and unknown ids wake nobody.
   /// </summary>
   private void WakeAwaitingOwners (Guid sessionId) {
      // After shutdown there is no scheduler to wake.
      if (lifetime.ShuttingDown || !Continuations.HasHandlers
         || !this.roster.Sessions.TryGetValue(sessionId, out StoredSession? changed)
         || changed.Kind == ConversationKind.Worker)
         return;

      List<Guid> owners = [];
      // The originating session wakes, and so does the project's session,
      // unless it is the session that changed.
      if (changed.Worker?.OriginatingSessionId is Guid parent)
         owners.Add(parent);
      // A missing project yields null, and the null-conditional test below then skips the project
      // session.
      var project = this.roster.Projects.FirstOrDefault(project => project.Id == changed.ProjectId);
      if (project?.SessionId is Guid projectSession && projectSession != Guid.Empty && projectSession != sessionId)
         owners.Add(projectSession);

      foreach (var owner in owners)
         // Runs in the background, so a long continuation cannot block whoever
         // woke it. A failed resume is logged rather than left unobserved.
         Task.Run(async () => {
            try {
               // CancellationToken.None because the continuation runs detached from any caller's
               // token.
               await RequestContinuationAsync(new ConversationOwner(owner), ContinuationStopPolicy.RequireNotStopped, CancellationToken.None).ConfigureAwait(false);
            } catch (Exception exception) {
               this.logger.Debug(
                  "Waking {OwnerId} for a change of {SessionId} failed: {Shape}",
                  owner, sessionId, ExceptionLogText.Shape(exception));
            }
         });
   }

   /// <summary>Creates a producer retirement before publication can race shutdown.</summary>
   private SessionObservations.BackgroundEventOwner RegisterBackgroundPublisher<T> (IAsyncDisposable owner, ChangeFeed<T> feed) {
      // The shutdown check is made under the gate. Registration below happens after the gate is
      // released.
      using (this.roster.Gate.EnterScope())
         ObjectDisposedException.ThrowIf(this.lifetime.ShuttingDown, this);
      return this.observations.RegisterPublisher(owner, feed);
   }

   /// <summary>Registers a retention source with the observations.</summary>
   private IChangeSubscription RegisterBackgroundSource (IChangeSubscription source) =>
      this.observations.RegisterSource(source);

   /// <summary>Closes one retention source.</summary>
   private Task CloseBackgroundSourceAsync (IChangeSubscription source) =>
      this.observations.CloseSourceAsync(source);

   /// <summary>Closes a retirement's producer and every retained source.</summary>
   private Task CloseBackgroundPublisherAsync<T> (
      SessionObservations.BackgroundEventOwner retirement, ChangeFeed<T> feed, params IChangeSubscription[] sources) =>
      this.observations.ClosePublisherAsync(retirement, feed, sources);

   /// <inheritdoc />
   public async Task<BackgroundResourceSetSnapshot> ListBackgroundResourcesAsync (Guid? sessionId = null, CancellationToken cancellationToken = default) {
      cancellationToken.ThrowIfCancellationRequested();
      // The command scope is held until the method returns, including across the awaited read.
      using var command = BeginCommand(false, true);
      return await ReadBackgroundResourcesAsync(sessionId).ConfigureAwait(false);
   }

   /// <inheritdoc />
   public async Task<IBackgroundResourceObservation> ObserveBackgroundResourcesAsync (Guid? sessionId = null, CancellationToken cancellationToken = default) {
      cancellationToken.ThrowIfCancellationRequested();
      using var command = BeginCommand(false, true);
      // Starts background tracking if needed before the view exists, so a start failure surfaces
      // here and no lease is taken.
      await EnsureBackgroundResourcesAsync(sessionId).ConfigureAwait(false);
      return LeaseBackgroundView(() => new ResourceObservation(this, sessionId));
   }

   /// <inheritdoc />
   public async Task<BackgroundOutputRead> ReadBackgroundOutputAsync (BackgroundResourceKey key, string? cursor = null, CancellationToken cancellationToken = default) {
      cancellationToken.ThrowIfCancellationRequested();
      using var command = BeginCommand(false, true);
      // Rejects malformed keys before any lookup, and fails if shutdown has begun.
      ValidateBackgroundKey(key);
      if (key is CoreWorkerKey)
         return new BackgroundOutputRead(
            BackgroundOutputStatus.Unavailable, default, default, null, null, false,
            "A logical worker has no byte stream; observe its linked process or runtime resource.");

      // GetOutputAsync yields null for output that is no longer retained, which falls through to
      // the Unavailable result below.
      if (key is CoreProcessKey process && await this.processProvider.Processes
            .GetOutputAsync(process.ProcessId, cancellationToken).ConfigureAwait(false) is {} output)
         return await output.ReadAsync(cursor, cancellationToken).ConfigureAwait(false);
      // A native key whose owner cannot be found also falls through, and gets the NoNativeResource
      // message.
      if (key is NativeResourceKey native && NativeOwner(native) is {} native_owner)
         return await native_owner.ReadNativeOutputAsync(native, cursor, cancellationToken).ConfigureAwait(false);
      return new BackgroundOutputRead(
         BackgroundOutputStatus.Unavailable, default, default, null, null, false,
         key is NativeResourceKey ? NoNativeResource : "This process output is no longer retained.");
   }

   /// <inheritdoc />
   public async Task<IBackgroundOutputObservation> ObserveBackgroundOutputAsync (
      BackgroundResourceKey key, CancellationToken cancellationToken = default) {
      cancellationToken.ThrowIfCancellationRequested();
      using var command = BeginCommand(false, true);
      ValidateBackgroundKey(key);
      if (key is CoreWorkerKey)
         throw new NotSupportedException("Logical workers have no byte stream.");
      // Resolve the source before registering, outside the gate: a key whose
      // source is gone throws before it reaches the registry.
      IBackgroundOutputObservation created;
      // Unlike ReadBackgroundOutputAsync, a missing source throws KeyNotFoundException here rather
      // than returning an Unavailable result.
      if (key is NativeResourceKey native) {
         var owner = NativeOwner(native)
            ?? throw new KeyNotFoundException(NoNativeResource);
         created = await NativeOutputObservation.CreateAsync(this, owner, native).ConfigureAwait(false);
      } else {
         var process = (CoreProcessKey)key;
         // The process path repeats the shutdown check before fetching output.
         using (this.roster.Gate.EnterScope())
            ObjectDisposedException.ThrowIf(this.lifetime.ShuttingDown, this);
         var output = await this.processProvider.Processes
            .GetOutputAsync(process.ProcessId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("This process output is no longer retained.");
         created = await OutputObservation.CreateAsync(this, output, process).ConfigureAwait(false);
      }
      // The observation is created first and only then leased, so creation work never runs under
      // the gate.
      return await RegisterBackgroundObservationAsync(created).ConfigureAwait(false);
   }

   /// <summary>
   /// If shutdown began after creation, the lease throws ObjectDisposedException; the observation
   /// is disposed before rethrowing so it is not left open. Any other exception propagates without
   /// disposing it.
   /// </summary>
   private async Task<IBackgroundOutputObservation> RegisterBackgroundObservationAsync (IBackgroundOutputObservation created) {
      try {
         return LeaseBackgroundView(() => created);
      } catch (ObjectDisposedException) {
         await created.DisposeAsync().ConfigureAwait(false);
         throw;
      }
   }

   /// <summary>
   /// The factory runs while the gate is held, so it should only construct or return an object. The
   /// shutdown check, the creation and the lease all happen in one gate scope.
   /// </summary>
   private TView LeaseBackgroundView<TView> (Func<TView> create) where TView : IAsyncDisposable {
      using (this.roster.Gate.EnterScope()) {
         ObjectDisposedException.ThrowIf(this.lifetime.ShuttingDown, this);
         var view = create();
         // The lease is added under the same gate as the shutdown check.
         this.observations.AddLease(view);
         return view;
      }
   }

   /// <inheritdoc />
   public async Task<BackgroundStopResult> StopBackgroundResourceAsync (
      BackgroundResourceKey key, CancellationToken cancellationToken = default) {
      cancellationToken.ThrowIfCancellationRequested();
      using var command = BeginCommand(false, true);
      ValidateBackgroundKey(key);
      // Worker keys are stopped by the session layer, process keys by the process provider, and
      // native keys by their owner. A native key with no owner gets Unknown. Any other key type
      // was already rejected by ValidateBackgroundKey.
      return key switch {
         CoreProcessKey process
            => await this.processProvider.Processes.StopAsync(process.ProcessId, cancellationToken).ConfigureAwait(false),
         CoreWorkerKey worker
            => await StopWorkerResourceAsync(worker.WorkerId, cancellationToken).ConfigureAwait(false),
         NativeResourceKey native when NativeOwner(native) is {} owner
            => await owner.StopNativeResourceAsync(native, cancellationToken).ConfigureAwait(false),
         _ => new BackgroundStopResult(BackgroundStopStatus.Unknown, NoNativeResource)
      };
   }

   /// <summary>Validates that a key names a live owner without exposing host identities.</summary>
   private void ValidateBackgroundKey (BackgroundResourceKey key) {
      ArgumentNullException.ThrowIfNull(key);
      // Each key type must carry non-null, non-empty identity fields. Example: a CoreProcessKey
      // with Guid.Empty, or a NativeResourceKey whose ResourceId is only spaces, throws
      // ArgumentException.
      var actual = key is CoreProcessKey { ProcessId: { } pid } && pid != Guid.Empty
         || key is CoreWorkerKey { WorkerId: { } worker } && worker != Guid.Empty
         || key is NativeResourceKey { ExecutionContextId: { } context, ResourceId: { } resource }
            && context != Guid.Empty && !string.IsNullOrWhiteSpace(resource);
      if (!actual)
         throw new ArgumentException("A background resource requires its actual owner identity.", nameof(key));
      // Shape is checked before shutdown, so a malformed key reports ArgumentException even during
      // shutdown.
      using var admission = this.roster.Gate.EnterScope();
      ObjectDisposedException.ThrowIf(this.lifetime.ShuttingDown, this);
   }

   private async Task<BackgroundResourceSetSnapshot> ReadBackgroundResourcesAsync (Guid? sessionId) {
      await EnsureBackgroundResourcesAsync(sessionId).ConfigureAwait(false);
      // The set is filtered under the gate after the shutdown check, so no snapshot is returned
      // once shutdown has been seen.
      using var scope = this.roster.Gate.EnterScope();
      ObjectDisposedException.ThrowIf(this.lifetime.ShuttingDown, this);
      return FilterBackground(this.observations.Background, sessionId);
   }

   private async Task EnsureBackgroundResourcesAsync (Guid? sessionId) {
      // A null filter is accepted; only an explicit empty Guid is rejected.
      if (sessionId == Guid.Empty)
         throw new ArgumentException("A session filter cannot be empty.", nameof(sessionId));
      TaskCompletionSource? starting;
      Task started;
      // starting is non-null only when this caller must perform startup and complete it; every
      // caller, starter included, then awaits started.
      using (this.roster.Gate.EnterScope()) {
         ObjectDisposedException.ThrowIf(this.lifetime.ShuttingDown, this);
         (starting, started) = this.observations.BeginBackgroundStart();
      }
      if (starting is not null) {
         IChangeSubscription? subscription = null;
         try {
            // Subscribing before taking the snapshot means a change during startup reaches
            // ProcessResourcesChangedAsync. That handler records the catalog but skips refreshing
            // until StartBackground has run.
            subscription = RegisterBackgroundSource(await this.processProvider.Processes
               .SubscribeAsync(ProcessResourcesChangedAsync).ConfigureAwait(false));
            // The subscription is kept by the observations so it outlives this call.
            this.observations.KeepCatalogSubscription(subscription);
            var snapshot = await this.processProvider.Processes.GetSnapshotAsync().ConfigureAwait(false);
            using (this.roster.Gate.EnterScope()) {
               // Shutdown may have begun during the awaits above, so it is checked again before
               // state is started.
               ObjectDisposedException.ThrowIf(this.lifetime.ShuttingDown, this);
               this.observations.ObserveCatalog(snapshot);
               this.observations.StartBackground(CaptureBackgroundResources());
            }
            starting.TrySetResult();
         } catch (Exception exception) {
            // If closing the subscription also fails, both exceptions are reported together as an
            // AggregateException.
            var failure = exception;
            // With no subscription there was nothing to close, so cleanup counts as done.
            var cleaned = subscription is null;
            if (subscription is not null) {
               try {
                  await CloseBackgroundSourceAsync(subscription).ConfigureAwait(false);
                  cleaned = true;
               } catch (Exception closeFailure) {
                  failure = new AggregateException(exception, closeFailure);
               }
            }
            using (this.roster.Gate.EnterScope()) {
               // The failure is recorded and the task faulted under the gate, so concurrent
               // waiters on started all observe the same exception.
               this.observations.FailBackgroundStart(cleaned, this.lifetime.ShuttingDown);
               starting.TrySetException(failure);
            }
         }
      }
      // A startup failure propagates here to every caller that reached this start.
      await started.ConfigureAwait(false);
   }

   private ValueTask ProcessResourcesChangedAsync (ProcessCatalogChanged change, CancellationToken cancellationToken) {
      using (this.roster.Gate.EnterScope()) {
         // When ObserveCatalog returns false the change leads to no refresh.
         if (!this.observations.ObserveCatalog(change.Snapshot))
            return ValueTask.CompletedTask;
      }
      // The refresh takes the gate again itself, so it runs after this scope is released.
      RefreshBackgroundResources();
      return ValueTask.CompletedTask;
   }

   private void RefreshBackgroundResources () {
      List<BackgroundNotice> published;
      using (this.roster.Gate.EnterScope()) {
         // Changes arriving before startup completes or during shutdown publish nothing.
         if (!this.observations.BackgroundStarted || this.lifetime.ShuttingDown)
            return;
         published = this.observations.PublishBackground(CaptureBackgroundResources());
      }
      // Notices are raised after the gate is released, so subscribers run without holding it.
      this.observations.RaiseBackground(this, published);
   }
}
