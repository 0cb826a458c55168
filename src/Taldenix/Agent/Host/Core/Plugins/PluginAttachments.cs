/*
 * Keeps one plugin generation's attachment rules and turns each rule into per-target match
 * statuses and mountable component instances. Rules come from the manifest's startup attachments
 * at construction or from Attach. A resolver brackets each target lookup with BeginResolution and
 * CompleteResolutionAsync. RefreshAsync, given to the ChangeObservation built over the publication
 * state and scopes, re-reads publication and re-resolves scopes. All mutable state is guarded by
 * one lock, with async scope resolution run outside it; a scope epoch and per-attachment
 * resolution revisions drop stale results. Mounting runs BeginMount, then CompleteMount,
 * ReleaseMount or FailMatch, each re-running Reconcile and raising notifications after the lock is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Reconciles attachment rules into surface matches and component instances.
/// </summary>
public sealed class PluginAttachments : IChangeNotifier, IDisposable {
    private readonly PluginGenerationLifetime generation;
    private readonly PluginPublicationState publication;
    private readonly PluginSurfaceScopes scopes;
    /// <summary>
    /// Declared surfaces keyed by ordinal ID; Add rejects any request whose surface ID is not here,
    /// and duplicate IDs in the manifest make ToImmutableDictionary throw during construction.
    /// </summary>
    private readonly ImmutableDictionary<string, PluginSurfaceDeclaration> surfaces;
    /// <summary>
    /// Guards the attachments map, published, disposed, and every mutable field of Attachment and
    /// Instance objects.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Attachment> attachments = new();
    private readonly ChangeSignal changes = new(nameof(PluginAttachments));
    private readonly ChangeObservation observation;
    /// <summary>
    /// Latest publication snapshot; it starts Empty, so every attachment reports Staged until a
    /// refresh stores a generation matching this one.
    /// </summary>
    private PluginPublication published = PluginPublication.Empty;
    /// <summary>
    /// Bumped at the start of each refresh; scope results computed under an older epoch are
    /// discarded or recomputed.
    /// </summary>
    private long scopeEpoch;
    private bool disposed;

    internal PluginAttachments(PluginManifest manifest, PluginGenerationLifetime generation, PluginPublicationState publication, PluginSurfaceScopes scopes) {
        ArgumentNullException.ThrowIfNull(manifest);
        // The manifest's ID and version must equal the generation's, so surfaces and startup rules
        // cannot come from another generation.
        if (manifest.Id != generation.PluginId || manifest.Version != generation.Version) throw new ArgumentException("Attachment declarations must belong to this generation.", nameof(manifest));
        this.generation = generation;
        this.publication = publication;
        this.scopes = scopes;
        surfaces = manifest.Surfaces.ToImmutableDictionary(surface => surface.Id, StringComparer.Ordinal);
        observation = new ChangeObservation(RefreshAsync, publication, scopes);
        try {
            // Ordinal ordering of surfaces and startup entries makes registration order
            // deterministic; a repeated startup ID on the same surface throws from Add.
            foreach (PluginSurfaceDeclaration surface in manifest.Surfaces.OrderBy(surface => surface.Id, StringComparer.Ordinal)) {
                foreach (PluginStartupAttachment startup in surface.StartupAttachments.OrderBy(attachment => attachment.Id, StringComparer.Ordinal))
                    Add(startup.Id, StartupRequest(surface.Id, startup), true);
            }
            // Handed to the generation only after all startup rules registered successfully.
            generation.OwnSubscription(this);
        }
        catch {
            // Any failure closes the rules added so far and disposes the observation before
            // rethrowing.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Starting observation before subscribing means the subscriber is attached to a feed whose
    /// refreshes are already running.
    /// </summary>
    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) {
        await observation.EnsureAsync().ConfigureAwait(false);
        return await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);
    }

    internal Task StartAsync() => observation.EnsureAsync();
    private Task EnsureObservingAsync() => observation.EnsureAsync();
    internal string PluginId => generation.PluginId;
    internal Guid GenerationId => generation.GenerationId;

    /// <summary>
    /// Gets the host-owned manifest and programmatic attachment rules.
    /// </summary>
    public IReadOnlyList<PluginAttachmentRule> Rules {
        get {
            // Copies the rule list under the lock; order follows dictionary enumeration, not
            // registration.
            lock (gate) return attachments.Values.Select(attachment => attachment.Rule).ToArray().AsReadOnly();
        }
    }

    public IUiAttachment Attach(string ruleId, SurfaceAttachmentRequest request)
        => Add(ruleId, request, false);

    private Attachment Add(string ruleId, SurfaceAttachmentRequest request, bool manifestOwned) {
        if (string.IsNullOrWhiteSpace(ruleId)) throw new ArgumentException($"Plugin '{generation.PluginId}' Attach: rule ID must be nonblank.", nameof(ruleId));
        // Freezing happens before taking the lock; only the frozen copy is stored.
        SurfaceAttachmentRequest frozen = PluginSurfaceRequests.Freeze(generation.PluginId, "Attach", request);
        Attachment attachment;
        lock (gate) {
            generation.ThrowIfFenced();
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!surfaces.ContainsKey(frozen.SurfaceId)) throw new ArgumentException($"Plugin '{generation.PluginId}' Attach: the surface must be declared.", nameof(request));
            // Manifest rules are unique per rule ID and surface, programmatic rules per rule ID
            // alone, and the two kinds never conflict. Example: startup rule "a" may exist on
            // surfaces X and Y, but a second Attach("a") throws.
            if (attachments.Values.Any(existing => existing.Rule.ManifestOwned == manifestOwned && existing.Rule.RuleId == ruleId && (!manifestOwned || existing.Rule.Request.SurfaceId == frozen.SurfaceId))) throw new InvalidOperationException("An attachment rule with that identity is already registered.");
            // Each rule gets a fresh Guid key; the immediate Reconcile gives it an initial status,
            // such as Staged before publication.
            attachment = new Attachment(this, new PluginAttachmentRule(Guid.NewGuid(), ruleId, manifestOwned, frozen));
            attachments.Add(attachment.Id, attachment);
            Reconcile(attachment);
        }
        // Raised outside the lock so subscribers never run while the gate is held.
        Raise();
        return attachment;
    }

    /// <summary>
    /// Returns null rather than throwing when disposed, fenced, or the ID is unknown.
    /// </summary>
    public PluginAttachmentResolution? BeginResolution(Guid attachmentId) {
        if (attachmentId == Guid.Empty) throw new ArgumentException("An attachment identity cannot be empty.", nameof(attachmentId));
        lock (gate) {
            if (disposed || generation.IsFenced) return null;
            if (!attachments.TryGetValue(attachmentId, out Attachment? attachment)) return null;
            // Each call supersedes any earlier outstanding resolution; the first call yields
            // revision 1, and checked makes overflow throw instead of wrapping.
            attachment.ResolutionRevision = checked(attachment.ResolutionRevision + 1);
            return new PluginAttachmentResolution(attachmentId, attachment.ResolutionRevision, attachment.Rule.Request);
        }
    }

    public async Task CompleteResolutionAsync(PluginAttachmentResolution resolution, IReadOnlyList<UiTargetSnapshot> matches, string? diagnostic = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(resolution);
        ArgumentNullException.ThrowIfNull(matches);
        if (resolution.AttachmentId == Guid.Empty || resolution.Revision <= 0) throw new ArgumentException("A resolution requires an attachment identity and positive revision.", nameof(resolution));
        // Tags and presentations are copied into new read-only arrays, so later changes to the
        // caller's collections cannot alter stored targets.
        UiTargetSnapshot[] copied = matches.Select(target => {
            ArgumentNullException.ThrowIfNull(target);
            return target with { Tags = Array.AsReadOnly(target.Tags.ToArray()), Presentations = Array.AsReadOnly(target.Presentations.ToArray()) };
        }).ToArray();
        // Example: two targets sharing one ID, or any target with Guid.Empty, reject the whole
        // call before any state changes.
        if (copied.Any(target => target.Id == Guid.Empty) || copied.Select(target => target.Id).Distinct().Count() != copied.Length) throw new ArgumentException("Resolved targets require unique nonempty identities.", nameof(matches));
        Attachment? changed = null;
        // Scopes are resolved outside the lock; if a refresh bumped the epoch meanwhile, the loop
        // resolves again so stored scopes match the newest scope state.
        while (true) {
            long epoch = Interlocked.Read(ref scopeEpoch);
            IReadOnlyDictionary<Guid, SurfaceScopeContext?> resolved = await ResolveScopesAsync(resolution.Request, copied, cancellationToken).ConfigureAwait(false);
            lock (gate) {
                // A superseded result is silently dropped. Example: BeginResolution returns
                // revision 1, then revision 2; completing revision 1 returns here with nothing
                // stored.
                if (disposed || generation.IsFenced || !attachments.TryGetValue(resolution.AttachmentId, out Attachment? current) || current.ResolutionRevision != resolution.Revision) return;
                if (epoch != Interlocked.Read(ref scopeEpoch)) continue;
                current.Targets = copied;
                current.Scopes = resolved;
                current.Diagnostic = diagnostic;
                // Notifications fire only when the reconciled matches differ from the previous
                // ones.
                if (Reconcile(current)) changed = current;
            }
            break;
        }
        if (changed is not null) { changed.Raise(); Raise(); }
    }

    public Task<IReadOnlyList<PluginAttachmentMatch>> ReadMatchesAsync(Guid attachmentId, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        // An unknown attachment ID yields an empty list rather than an error.
        lock (gate) return Task.FromResult<IReadOnlyList<PluginAttachmentMatch>>(attachments.TryGetValue(attachmentId, out Attachment? attachment) ? attachment.Matches : Array.Empty<PluginAttachmentMatch>());
    }

    internal PluginAttachmentMount? BeginMount(Guid attachmentId, Guid matchId) {
        PluginAttachmentMount mount;
        Attachment attachment;
        lock (gate) {
            // Returns null when disposed, when the generation cannot receive callbacks, or when
            // the attachment is gone.
            if (disposed || !generation.CanReceiveCallbacks || !attachments.TryGetValue(attachmentId, out attachment!)) return null;
            PluginAttachmentMatch? match = attachment.Matches.FirstOrDefault(item => item.Identity == matchId);
            UiTargetSnapshot? target = match?.Target;
            // The match must be Ready with a resolved scope and an instance not already claimed; a
            // set InstanceId blocks a second concurrent mount.
            if (target is null || match!.Scope is null || match.Status.Status != UiAttachmentStatus.Ready || !attachment.Instances.TryGetValue(target.Id, out Instance? instance) || instance.InstanceId.HasValue) return null;
            // The generation must still be the published one and its surface must report CanMount.
            if (!published.Generations.TryGetValue(generation.PluginId, out PublishedPluginGeneration? current) || current.GenerationId != generation.GenerationId || !current.Surfaces.TryGetValue(attachment.Rule.Request.SurfaceId, out PublishedPluginSurface? surface) || !surface.CanMount) return null;
            // Assigning an instance ID claims the instance; Reconcile then reports it in the match
            // snapshot.
            instance.InstanceId = Guid.NewGuid();
            mount = new PluginAttachmentMount(attachmentId, target.Id, matchId, instance.InstanceId.Value, surface, match.Scope, target, attachment.Rule.Request.Arguments);
            Reconcile(attachment);
        }
        attachment.Raise();
        Raise();
        // Between releasing and retaking the lock, the instance may have been replaced or removed;
        // in that case null is returned instead of a stale mount.
        lock (gate) return attachments.TryGetValue(attachmentId, out Attachment? current) && current.Instances.TryGetValue(mount.TargetId, out Instance? inserted) && inserted.Identity == mount.MatchId && inserted.InstanceId == mount.InstanceId ? mount : null;
    }

    internal void CompleteMount(PluginAttachmentMount mount, bool succeeded) => UpdateMount(mount, succeeded, false);
    /// <summary>
    /// Release clears the claim so the same match can be mounted again.
    /// </summary>
    internal void ReleaseMount(PluginAttachmentMount mount) => UpdateMount(mount, false, true);

    internal void FailMatch(Guid attachmentId, Guid matchId) {
        Attachment? changed = null;
        lock (gate) {
            if (disposed || !attachments.TryGetValue(attachmentId, out Attachment? attachment)) return;
            Instance? instance = attachment.Instances.Values.FirstOrDefault(item => item.Identity == matchId);
            // Repeated failures of the same match are ignored; the flag stays set until the
            // instance is replaced.
            if (instance is null || instance.Failed) return;
            instance.Failed = true;
            if (Reconcile(attachment)) changed = attachment;
        }
        if (changed is not null) { changed.Raise(); Raise(); }
    }

    private void UpdateMount(PluginAttachmentMount mount, bool succeeded, bool release) {
        Attachment attachment;
        bool matchChanged;
        lock (gate) {
            // A mount whose match identity or instance ID no longer matches the stored instance is
            // stale and ignored.
            if (!attachments.TryGetValue(mount.AttachmentId, out attachment!) || !attachment.Instances.TryGetValue(mount.TargetId, out Instance? instance) || instance.Identity != mount.MatchId || instance.InstanceId != mount.InstanceId) return;
            // Failure is sticky: after FailMatch, CompleteMount(true) leaves Failed true and
            // Mounted false. Release resets mounting but keeps Failed.
            if (release) { instance.InstanceId = null; instance.Mounted = false; } else { instance.Failed |= !succeeded; instance.Mounted = succeeded && !instance.Failed; }
            matchChanged = Reconcile(attachment);
        }
        if (matchChanged) { attachment.Raise(); Raise(); }
    }

    private async ValueTask RefreshAsync(CancellationToken cancellationToken) {
        // Incrementing first forces any resolution completing concurrently to recompute its
        // scopes.
        long epoch = Interlocked.Increment(ref scopeEpoch);
        PluginPublication next = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        (Attachment Attachment, UiTargetSnapshot[] Targets)[] attachmentsSnapshot;
        lock (gate) {
            if (disposed || generation.IsFenced) return;
            // Captures each attachment's current targets array reference so later changes can be
            // detected by reference.
            attachmentsSnapshot = attachments.Values.Select(attachment => (attachment, attachment.Targets)).ToArray();
        }
        List<(Attachment Attachment, UiTargetSnapshot[] TargetsSnapshot, IReadOnlyDictionary<Guid, SurfaceScopeContext?> Resolved)> resolved = [];
        // Scopes are resolved sequentially, one attachment at a time, outside the lock.
        foreach ((Attachment attachment, UiTargetSnapshot[] targets) in attachmentsSnapshot) resolved.Add((attachment, targets, await ResolveScopesAsync(attachment.Rule.Request, targets, cancellationToken).ConfigureAwait(false)));
        List<Attachment> changed = [];
        lock (gate) {
            // Publication only moves forward by revision, even if an older snapshot finishes
            // later.
            if (next.Revision > published.Revision) published = next;
            if (disposed || generation.IsFenced) return;
            // Scopes are applied only when no newer refresh has started and the attachment's
            // targets are still the same array that was resolved.
            if (epoch == Interlocked.Read(ref scopeEpoch)) foreach ((Attachment attachment, UiTargetSnapshot[] targets, IReadOnlyDictionary<Guid, SurfaceScopeContext?> resolvedScopes) in resolved) if (attachment.Targets == targets) attachment.Scopes = resolvedScopes;
            // Every attachment is reconciled even if the scopes were stale, because the
            // publication may have changed.
            foreach (Attachment attachment in attachments.Values) if (Reconcile(attachment)) changed.Add(attachment);
        }
        foreach (Attachment attachment in changed) attachment.Raise();
        if (changed.Count != 0) Raise();
    }

    private async Task<IReadOnlyDictionary<Guid, SurfaceScopeContext?>> ResolveScopesAsync(SurfaceAttachmentRequest request, UiTargetSnapshot[] targets, CancellationToken cancellationToken) {
        Dictionary<Guid, SurfaceScopeContext?> resolved = new();
        // Only targets offering the requested presentation are resolved; Reconcile marks the
        // others UnsupportedTarget.
        foreach (UiTargetSnapshot target in targets.Where(target => target.Presentations.Contains(request.Presentation))) {
            try { resolved[target.Id] = await scopes.ResolveAsync(generation.PluginId, "Attach", surfaces[request.SurfaceId].Scope, target.Scope, request.Scope, cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is ArgumentException or KeyNotFoundException or ObjectDisposedException) { resolved[target.Id] = null; }
        }
        return resolved;
    }

    /// <summary>
    /// Callers must hold the gate. Precedence: never published gives one Staged entry; published
    /// before but generation or surface now missing gives one Failed; a diagnostic gives Failed; no
    /// targets gives WaitingForTarget, or Failed for a specific instance target; otherwise one
    /// entry per target.
    /// </summary>
    private bool Reconcile(Attachment attachment) {
        SurfaceAttachmentRequest request = attachment.Rule.Request;
        bool available = published.Generations.TryGetValue(generation.PluginId, out PublishedPluginGeneration? current) && current.GenerationId == generation.GenerationId;
        // Sticky, so losing publication later reports Failed rather than returning to Staged.
        attachment.WasPublished |= available;
        List<PluginAttachmentMatch> nextMatches = new();
        HashSet<Guid> targetIds = new();
        if (!attachment.WasPublished) nextMatches.Add(new PluginAttachmentMatch(new UiAttachmentSnapshot(attachment.Id, null, null, UiAttachmentStatus.Staged), null, null));
        else if (!available || !current!.Surfaces.ContainsKey(request.SurfaceId)) nextMatches.Add(new PluginAttachmentMatch(new UiAttachmentSnapshot(attachment.Id, null, null, UiAttachmentStatus.Failed, "The surface is unavailable."), null, null));
        else if (attachment.Diagnostic is { } diagnostic) nextMatches.Add(new PluginAttachmentMatch(new UiAttachmentSnapshot(attachment.Id, null, null, UiAttachmentStatus.Failed, diagnostic), null, null));
        else if (attachment.Targets.Length == 0) nextMatches.Add(new PluginAttachmentMatch(new UiAttachmentSnapshot(attachment.Id, null, null, request.Target is TargetInstance ? UiAttachmentStatus.Failed : UiAttachmentStatus.WaitingForTarget, request.Target is TargetInstance ? "The target is no longer available." : null), null, null));
        else foreach (UiTargetSnapshot target in attachment.Targets) {
            if (!target.Presentations.Contains(request.Presentation)) { nextMatches.Add(new PluginAttachmentMatch(new UiAttachmentSnapshot(attachment.Id, target.Id, null, UiAttachmentStatus.UnsupportedTarget, "The target does not support this presentation."), target, null)); continue; }
            SurfaceScopeContext? scope = attachment.Scopes.GetValueOrDefault(target.Id);
            if (scope is null) { nextMatches.Add(new PluginAttachmentMatch(new UiAttachmentSnapshot(attachment.Id, target.Id, null, UiAttachmentStatus.Failed, "The target and supplied scope do not resolve to available owners required by this surface."), target, null)); continue; }
            // An instance survives while its scope compares equal; a changed scope creates a fresh
            // instance with a new identity and no mount state.
            if (!attachment.Instances.TryGetValue(target.Id, out Instance? instance) || instance.Scope != scope) attachment.Instances[target.Id] = instance = new Instance(scope);
            targetIds.Add(target.Id);
            nextMatches.Add(new PluginAttachmentMatch(new UiAttachmentSnapshot(attachment.Id, target.Id, instance.InstanceId, instance.Failed ? UiAttachmentStatus.Failed : instance.Mounted ? UiAttachmentStatus.Mounted : UiAttachmentStatus.Ready, instance.Failed ? "The component failed to mount." : null), target, scope) { Identity = instance.Identity });
        }
        // Instances for targets no longer matched with a scope are dropped; in the non-target
        // branches this empties the map.
        foreach (Guid targetId in attachment.Instances.Keys.Except(targetIds).ToArray()) attachment.Instances.Remove(targetId);
        UiAttachmentSnapshot[] snapshots = nextMatches.Select(match => match.Status).ToArray();
        // Order-sensitive comparison with the previous matches using MatchComparer decides whether
        // notifications are needed.
        bool changed = !nextMatches.SequenceEqual(attachment.Matches, MatchComparer.Instance);
        attachment.Matches = nextMatches.ToArray().AsReadOnly();
        attachment.SetCurrent(snapshots.AsReadOnly());
        return changed;
    }

    private void Remove(Attachment attachment) {
        lock (gate) {
            // Removing an already removed attachment does nothing, so Close and DisposeAsync can
            // be called repeatedly.
            if (!attachments.Remove(attachment.Id)) return;
            attachment.Targets = Array.Empty<UiTargetSnapshot>();
            attachment.Scopes = ImmutableDictionary<Guid, SurfaceScopeContext?>.Empty;
            attachment.Instances.Clear();
            attachment.Matches = Array.Empty<PluginAttachmentMatch>();
            attachment.SetCurrent(Array.Empty<UiAttachmentSnapshot>());
        }
        // The final empty state is announced before the feed is closed.
        attachment.Raise();
        attachment.Detach();
        Raise();
    }

    /// <summary>
    /// Only the first call acts; the observation is disposed without awaiting, and each attachment
    /// is closed through Remove, which raises its notifications.
    /// </summary>
    public void Dispose() {
        Attachment[] retained;
        lock (gate) {
            if (disposed) return;
            disposed = true;
            retained = attachments.Values.ToArray();
        }
        _ = observation.DisposeAsync().AsTask();
        foreach (Attachment attachment in retained) attachment.Close();
    }
    private void Raise() => changes.Send();

    /// <summary>
    /// Startup rules target semantically by name and tags and use the Activation trigger; an
    /// unrecognized presentation string throws, which during construction disposes the instance.
    /// </summary>
    internal static SurfaceAttachmentRequest StartupRequest(string surfaceId, PluginStartupAttachment startup)
        => new(surfaceId, new SemanticTargets(startup.Target.Name, startup.Target.Tags), startup.Presentation switch {
            "anchored" => SurfacePresentation.Anchored,
            "before" => SurfacePresentation.Before,
            "after" => SurfacePresentation.After,
            "inside-start" => SurfacePresentation.InsideStart,
            "inside-end" => SurfacePresentation.InsideEnd,
            _ => throw new ArgumentException("Unknown startup presentation.", nameof(startup))
        }, SurfaceTrigger.Activation);

    /// <summary>
    /// Equality covers identity, status, scope and every target field including tag and
    /// presentation sequences; hashing on status alone stays consistent because equal matches
    /// require equal status.
    /// </summary>
    private sealed class MatchComparer : IEqualityComparer<PluginAttachmentMatch> {
        internal static MatchComparer Instance { get; } = new();
        public bool Equals(PluginAttachmentMatch? left, PluginAttachmentMatch? right)
            => ReferenceEquals(left, right) || left is not null && right is not null && left.Identity == right.Identity && left.Status == right.Status && left.Scope == right.Scope && TargetsEqual(left.Target, right.Target);
        public int GetHashCode(PluginAttachmentMatch value) => value.Status.GetHashCode();
        private static bool TargetsEqual(UiTargetSnapshot? left, UiTargetSnapshot? right)
            => ReferenceEquals(left, right) || left is not null && right is not null && left.Id == right.Id && left.Name == right.Name && left.Scope == right.Scope && left.Tags.SequenceEqual(right.Tags) && left.Presentations.SequenceEqual(right.Presentations);
    }

    private sealed class Attachment(PluginAttachments owner, PluginAttachmentRule rule) : IUiAttachment {
        private readonly ChangeFeed<UiAttachmentChanged> changes = new("Changed", nameof(PluginAttachments), Serilog.Log.Logger);
        /// <summary>
        /// Written with Volatile so GetSnapshotAsync can read the latest statuses without the
        /// owner's lock.
        /// </summary>
        private IReadOnlyList<UiAttachmentSnapshot> current = Array.Empty<UiAttachmentSnapshot>();
        internal UiTargetSnapshot[] Targets { get; set; } = Array.Empty<UiTargetSnapshot>();
        internal IReadOnlyDictionary<Guid, SurfaceScopeContext?> Scopes { get; set; } = ImmutableDictionary<Guid, SurfaceScopeContext?>.Empty;
        internal Dictionary<Guid, Instance> Instances { get; } = new();
        internal IReadOnlyList<PluginAttachmentMatch> Matches { get; set; } = Array.Empty<PluginAttachmentMatch>();
        public Guid Id => Rule.Id;
        public async Task<IReadOnlyList<UiAttachmentSnapshot>> GetSnapshotAsync(CancellationToken cancellationToken = default) {
            cancellationToken.ThrowIfCancellationRequested();
            await owner.EnsureObservingAsync().ConfigureAwait(false);
            return Volatile.Read(ref current);
        }
        public ValueTask<IPluginRegistration> SubscribeAsync(Func<UiAttachmentChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
            => PluginSubscription<UiAttachmentChanged>.SubscribeAsync(owner.generation, "Changed", nameof(PluginAttachments), async (wrapped, token) => { IPluginRegistration subscription = await changes.SubscribeAsync(wrapped, token).ConfigureAwait(false); await owner.EnsureObservingAsync().ConfigureAwait(false); return subscription; }, callback, cancellationToken);
        internal PluginAttachmentRule Rule { get; } = rule;
        /// <summary>
        /// Starts at zero, so the first resolution gets revision 1, matching the positive-revision
        /// check.
        /// </summary>
        internal long ResolutionRevision { get; set; }
        internal bool WasPublished { get; set; }
        internal string? Diagnostic { get; set; }
        internal void SetCurrent(IReadOnlyList<UiAttachmentSnapshot> value) => Volatile.Write(ref current, value);
        internal void Raise() => changes.SendAsync(new UiAttachmentChanged(Id));
        internal void Detach() => _ = changes.CloseAsync().AsTask();
        /// <summary>
        /// Disposing a handle removes the rule from its owner.
        /// </summary>
        public ValueTask DisposeAsync() { Close(); return ValueTask.CompletedTask; }
        internal void Close() => owner.Remove(this);
    }

    /// <summary>
    /// Identity stays stable across reconciles while the scope is unchanged; InstanceId is set only
    /// while a mount is claimed.
    /// </summary>
    private sealed class Instance(SurfaceScopeContext scope) {
        internal Guid Identity { get; } = Guid.NewGuid();
        internal SurfaceScopeContext Scope { get; } = scope;
        internal Guid? InstanceId { get; set; }
        internal bool Mounted { get; set; }
        internal bool Failed { get; set; }
    }
}
