/*
 * Tracks whether one MCP server definition is approved, and also builds the fingerprint that the
 * approval is tied to. WatchAsync keys the approval on the project, the server name and the
 * fingerprint value. It opens a consent observation and hands it to a new McpConsentWatch.
 * StartAsync on the watch subscribes to updates and then reads one explicit snapshot. Apply keeps
 * only snapshots with a newer revision, so State never moves backwards. Only snapshots from the
 * subscription call the changed callback, and only until the watch is disposed. Accept and
 * Withdraw set separate flags that never touch State.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Control-plane approval observation for one server fingerprint. Snapshots from the
/// subscription and from explicit checks are applied in revision order; acceptance and
/// withdrawal are recorded once each.
/// </summary>
internal sealed class McpConsentWatch : IAsyncDisposable
{
    private readonly IConsentObservation observation;
    private readonly Action<McpConsentWatch, ConsentState> changed;
    private IPluginRegistration? subscription;
    // Both are only consistent with revision order under gate: an unguarded
    // snapshot can be delivered after a newer one and regress State.
    private ConsentState state;
    /// <summary>
    /// Starts at -1 so that the first snapshot, with revision 0 or higher, is always applied.
    /// </summary>
    private long revision = -1L;
    /// <summary>
    /// Stored as 0 or 1 so Volatile can publish it, and no shown code sets it back to 0.
    /// </summary>
    private int accepted;
    /// <summary>
    /// Null means not withdrawn, otherwise it holds the first reason given.
    /// </summary>
    private string? withdrawn;
    /// <summary>
    /// Set to 1 exactly once by DisposeAsync, which also stops further change callbacks.
    /// </summary>
    private int disposed;
    private readonly object gate = new();

    internal McpConsentWatch(ConsentSubject subject, McpFingerprint fingerprint,
        IConsentObservation observation, Action<McpConsentWatch, ConsentState> changed)
    {
        Subject = subject;
        Fingerprint = fingerprint;
        this.observation = observation;
        this.changed = changed;
    }

    internal ConsentSubject Subject { get; }
    internal McpFingerprint Fingerprint { get; }

    internal ConsentState State { get { lock (gate) return state; } }
    internal bool Accepted => Volatile.Read(ref accepted) != 0;
    internal string? Withdrawn => Volatile.Read(ref withdrawn);

    internal async Task StartAsync(CancellationToken cancellationToken)
    {
        // It subscribes before taking the explicit snapshot so that a change between the two steps
        // is not lost, and the revision check in Apply drops whichever copy arrives late.
        var registration = await observation.SubscribeAsync(
            (snapshot, _) => { Apply(snapshot, notify: true); return ValueTask.CompletedTask; }, cancellationToken).ConfigureAwait(false);
        subscription = registration;
        // The first snapshot is applied without a callback, so the caller reads the starting state
        // from State.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    internal async Task<ConsentState> RefreshAsync(CancellationToken cancellationToken)
    {
        var snapshot = await observation.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        Apply(snapshot, notify: false);
        // It returns State rather than snapshot.State, so a stale snapshot that Apply ignored
        // yields the newer state that was already applied.
        return State;
    }

    internal void Accept() => Volatile.Write(ref accepted, 1);

    /// <summary>
    /// CompareExchange against null keeps only the first reason, and later calls have no effect.
    /// </summary>
    internal void Withdraw(string reason) => Interlocked.CompareExchange(ref withdrawn, reason, null);

    private void Apply(ConsentSnapshot snapshot, bool notify)
    {
        lock (gate)
        {
            // If revisions 5 then 4 arrive, 4 is dropped because 4 <= 5, and a repeated 5 is
            // dropped too.
            if (snapshot.Revision <= revision) return;
            revision = snapshot.Revision;
            state = snapshot.State;
        }
        // The callback runs after the lock is released, so handler code never runs while gate is
        // held.
        if (notify && Volatile.Read(ref disposed) == 0)
        {
            changed(this, snapshot.State);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange makes a second or concurrent call return at once, so each resource is disposed
        // only once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The subscription is null if StartAsync never got as far as subscribing.
        if (subscription is not null) await subscription.DisposeAsync().ConfigureAwait(false);
        // The watch owns the observation, so disposing the watch also closes it.
        await observation.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// Builds the consent subject (owner workspace + stable server name + fingerprint)
/// and the host-side fingerprint the subject carries. Consent applies only to
/// repository-file declarations.
/// </summary>
internal sealed class McpConsent(IPrompts prompts, IFileAccess files, ISessionManager sessions)
{
    internal const string NeedsApproval = "Needs approval. Choose Allow in Settings, MCP servers.";

    /// <summary>
    /// A server named "db" gets the subject name "mcp-server:db".
    /// </summary>
    internal static string Subject(McpServerConfig config) => "mcp-server:" + config.Name;

    /// <summary>
    /// Only definitions from a repository file that parsed without error need approval.
    /// </summary>
    internal static bool Requires(McpRuntimeDefinition definition) =>
        definition.Store == McpStore.RepositoryFile && definition.Config.Error is null;

    internal async Task<McpFingerprint> FingerprintAsync(McpRuntimeDefinition definition, CancellationToken cancellationToken)
    {
        IFileScope? workspace = null;
        // Only stdio servers are checked against workspace files, and other types pass a null
        // workspace, which ComputeAsync accepts for them.
        if (definition.Config.Type == "stdio")
        {
            var session = await sessions.GetSessionAsync(definition.Owner.Id, cancellationToken).ConfigureAwait(false);
            // Worker sessions use the worker file scope, and any other session, including a
            // missing one, uses the session scope.
            workspace = session?.Kind == ConversationKind.Worker
                ? await files.ForWorkerAsync(definition.Owner.Id, cancellationToken).ConfigureAwait(false)
                : await files.ForSessionAsync(definition.Owner.Id, cancellationToken).ConfigureAwait(false);
        }
        return await McpFingerprints.ComputeAsync(
            definition.Config, definition.Directory, workspace, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<McpConsentWatch> WatchAsync(McpRuntimeDefinition definition,
        McpFingerprint fingerprint, Action<McpConsentWatch, ConsentState> changed,
        CancellationToken cancellationToken)
    {
        var subject = new ConsentSubject(definition.ProjectId, Subject(definition.Config), fingerprint.Value);
        var observation = await prompts.ObserveConsentAsync(subject, cancellationToken).ConfigureAwait(false);
        var watch = new McpConsentWatch(subject, fingerprint, observation, changed);
        try
        {
            await watch.StartAsync(cancellationToken).ConfigureAwait(false);
            return watch;
        }
        catch
        {
            // If starting fails, disposing the watch also closes the observation before the error
            // is rethrown.
            await watch.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
