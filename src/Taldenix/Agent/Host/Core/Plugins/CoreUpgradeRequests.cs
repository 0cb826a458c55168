using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The host-owned request/confirm/swap/schedule path for core-plugin replacement. Early transport layers cannot
/// edit the caller's history queue directly: they only direct-write a durable receipt. This coordinator, once the
/// established Host Core is ready, asks its owner, submits the reducer-owned supervisor operation, remembers the
/// committed choice, and enqueues the real outcome for the asking agent. Durable session-database writes and the
/// reducer's publication handoff are not one transaction: a replacement plugin's database becomes visible just
/// before this cross-database enqueue, while role choice is remembered only after commit.
/// </summary>
public sealed class CoreUpgradeRequests
{
    private CoreUpgradeSupervisor supervisor;
    private PluginPublicationState publication;
    private PluginGenerationRegistry generations;
    private PluginDiscovery discovery;
    private ICoreSessions sessions;
    private PluginRuntimeOperations runtime;
    private PluginHostOptions paths;
    private CoreRolePreferences preferences;
    private CoreCandidateEnablement enablement;
    private TimeProvider time;
    private ILogger logger;
    private CoreSettings settings;
    private PendingPrompts prompts;

    /// Holds the supervisor, publication, generation, discovery, session, runtime-submit, path, choice, enablement, clock, and settings seams for the
    /// request/confirm/submit/schedule/report path, the reducer-owned supervisor replacing in-place generation mutation.
    public CoreUpgradeRequests(
        CoreUpgradeSupervisor supervisor, PluginPublicationState publication, PluginGenerationRegistry generations,
        PluginDiscovery discovery, ICoreSessions sessions, PluginRuntimeOperations runtime, PluginHostOptions paths, CoreRolePreferences preferences,
        CoreCandidateEnablement enablement, TimeProvider time, ILogger logger, CoreSettings settings, PendingPrompts prompts)
    {
        this.supervisor = supervisor;
        this.publication = publication;
        this.generations = generations;
        this.discovery = discovery;
        this.sessions = sessions;
        this.runtime = runtime;
        this.paths = paths;
        this.preferences = preferences;
        this.enablement = enablement;
        this.time = time;
        this.logger = logger;
        this.settings = settings;
        this.prompts = prompts;
    }

    /// <summary>
    /// Handles one session turn's upgrade request: confirms only with the caller's owner when the setting is on,
    /// names the one provider sharing the caller's role snapshot, finds the owner's enabled target (Blueprint
    /// "Hot Plugin Management"), submits the reducer-owned supervisor operation that retires and replaces only the
    /// named role, and enqueues the real outcome only to the asking agent. The receipt makes no claim afterward.
    /// A candidate update is not a shell relaunch, so no child survives here.
    /// </summary>
    public async Task<CoreUpgradeReceipt> RequestAsync(
        PluginGenerationFactory factory, Guid callerGenerationId, CoreUpgradeAsk ask, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(ask);
        if (ask.SessionId == Guid.Empty)
        {
            throw new ArgumentException("An upgrade request needs the session that asked.", nameof(ask));
        }

        // The session is loaded again inside ConfirmAsync for the prompt's project and title, so
        // the two reads may not see the same snapshot.
        SessionSnapshot? session = await sessions.GetSessionAsync(ask.SessionId, cancellationToken).ConfigureAwait(false);
        // A plugin or unknown caller has no session to report to and no confirmation model, so the
        // request is refused up front; the supervisor's caller-generation capture stays the later backstop.
        if (session is null || session.Kind is not ConversationKind.Session)
        {
            return new CoreUpgradeReceipt(null, "Only a session can request a core upgrade; its outcome returns to that session.");
        }

        PluginPublication published = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (!published.CoreServiceProviders.TryGetValue(ask.RoleId, out CoreServiceProvider? current))
        {
            return new CoreUpgradeReceipt(null, $"No provider serves {ask.RoleId}.");
        }

        CandidateKey serving = current.Candidate;
        // Only the version is compared, because the target is looked up under the serving plugin's
        // own id. A request for the version already serving returns before discovery or
        // confirmation.
        if (serving.Version == ask.Version)
        {
            return new CoreUpgradeReceipt(null, $"{serving.PluginId} {ask.Version} already serves {ask.RoleId}.");
        }

        PluginDiscoverySnapshot inventory = await discovery.ScanAsync(cancellationToken).ConfigureAwait(false);
        CandidateKey? target = Target(inventory, paths, serving.PluginId, ask.Version);
        if (target is null)
        {
            return new CoreUpgradeReceipt(null, $"{serving.PluginId} {ask.Version} is not installed.");
        }

        // Throws rather than returning a receipt, because a caller generation that is not active
        // is a host inconsistency and not a user choice. SingleOrDefault also throws if two active
        // generations share the id.
        PluginHostedGeneration caller = generations.Capture().SingleOrDefault(owner => owner.Lifetime.GenerationId == callerGenerationId)
            ?? throw new InvalidOperationException("The requesting generation is not active.");
        // The owner is prompted only when the setting is on. Every earlier refusal returns before
        // this point, so the owner is never asked about a request that could not proceed.
        if (await settings.ReadAskForCoreUpgradeAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!await ConfirmAsync(ask, serving, cancellationToken).ConfigureAwait(false))
            {
                return new CoreUpgradeReceipt(null, "The owner declined the replacement.");
            }
        }

        CoreUpgradeOperation submitted = await SubmitUpgradeAsync(
            factory, caller, current, published.CoreServiceProviders, target,
            new CoreUpgradeReport(Outcome: (operation, _) => Task.FromResult(Outcome(operation, ask, serving)),
                Enqueue: (text, token) => sessions.EnqueueToolReturnAsync(
                    ask.SessionId, ask.InvocationId, ToolReturns.FormatCoreUpgrade(ask.InvocationId, text), token)),
            cancellationToken).ConfigureAwait(false);
        // A refused operation still returns its OperationId along with the reason. For an accepted
        // operation the receipt carries no message, because the real outcome arrives later through
        // the session's tool-return queue.
        return Refused(submitted) ? new CoreUpgradeReceipt(submitted.OperationId, $"The upgrade was refused: {submitted.Diagnostic?.Message ?? submitted.Phase.ToString()}") : new CoreUpgradeReceipt(submitted.OperationId, null);
    }

    private async Task<bool> ConfirmAsync(CoreUpgradeAsk ask, CandidateKey serving, CancellationToken cancellationToken)
    {
        SessionSnapshot? session = await sessions.GetSessionAsync(ask.SessionId, cancellationToken).ConfigureAwait(false);
        PromptReply reply = await prompts.ShowAsync(
            "agent-ds.host",
            "Taldenix",
            new ConfirmPrompt($"Replace {ask.RoleId} with {ask.Version}?", $"{serving.PluginId} {serving.Version} serves {ask.RoleId}. Running turns wrap up first, then {ask.Version} replaces it.")
            {
                ConfirmLabel = "Replace", DenyLabel = "Cancel", Blocking = true,
                ProjectId = session?.ProjectId, SessionId = ask.SessionId, SessionTitle = session?.Title,
            },
            cancellationToken).ConfigureAwait(false);
        // Any reply other than an explicit confirmation, including a dismissal or another reply
        // type, counts as a decline.
        return reply is ConfirmReply { Confirmed: true };
    }

    /// <summary>
    /// The key the caller asked for, preferring the user's self-installed copy of it over a shipped one — the
    /// owner's concrete version choice wins against a build's own bundled candidate of the same version
    /// (Blueprint "Plugins"). Never the other way around: a shipped update may not silently displace a copy
    /// the owner or a prior trust decision put on this install.
    /// </summary>
    internal static CandidateKey? Target(PluginDiscoverySnapshot inventory, PluginHostOptions paths, string pluginId, string version)
    {
        CandidateKey[] enabled = inventory.Families.SelectMany(family => family.Candidates).Select(candidate => candidate.Key)
            .Where(key => key.PluginId == pluginId && key.Version == version).ToArray();
        // A user-installed copy wins over a bundled copy of the same id and version. A candidate
        // that is neither yields null, and the request is then reported as not installed.
        return enabled.FirstOrDefault(paths.IsUserInstalled)
            ?? enabled.FirstOrDefault(key => IsBundledCopy(key, paths.BundledRoot));
    }

    /// True when the candidate's own package directory sits directly under the active build's bundled root.
    /// Compares canonical paths, so the same directory expressed differently never matches by accident.
    internal static bool IsBundledCopy(CandidateKey key, string root)
    {
        string? directory = Path.GetDirectoryName(key.SourceLocation);
        // An empty directory, such as a bare file name as the source, never counts as bundled.
        // Both sides are resolved with ToolPaths.Real, trimmed of a trailing separator, and
        // compared ordinally, so case differences count as different paths.
        return !string.IsNullOrEmpty(directory)
            && string.Equals(
                Path.TrimEndingDirectorySeparator(ToolPaths.Real(directory)),
                Path.TrimEndingDirectorySeparator(ToolPaths.Real(root)),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Submits the reducer-owned supervisor operation and reports its terminal choice to the asking session. The one
    /// operation syncs a core-only proposal, enables both the named core role and its owning generic family when
    /// installed but disabled, loads and activates the target, schedules autorun only for a non-foreground
    /// generation, publishes atomically after success, and restores the proven context on pre-publication failure;
    /// nothing moves toward publication before submit returns an active operation. `enablement.json` is written
    /// only after the reducer commits that same transition, and the owner-visible role choice is remembered only
    /// after its publication snapshot is durable.
    /// </summary>
    /// <param name="factory">The host-selected loader, held for the whole multi-failure operation.</param>
    /// <param name="caller">The Host Core generation that asked. The supervisor rejects the request unless this exact lifetime is still active.</param>
    /// <param name="serving">The provider snapshot the supervisor sends the old Host Core for an owner-approved drain. No timer bounds an ordinary turn; failure requires replacement rather than recovery.</param>
    /// <param name="providers">Every current core provider keyed by role. The request names the target's owner, and only that owner's entries prove their shared provider snapshot; unrelated core generations are omitted.</param>
    /// <param name="target">The concrete core key the asking session named; refusals ride the receipt.</param>
    /// <param name="report">The compatibility result producer and delivery retained for the existing action path.</param>
    /// <returns>The operation's private receipt once submit accepted it; `enabled:false` remains an ordinary generic-plugin choice and is never a synonym for retirement.</returns>
    internal async Task<CoreUpgradeOperation> SubmitUpgradeAsync(
        PluginGenerationFactory factory, PluginHostedGeneration caller, CoreServiceProvider serving, ImmutableDictionary<string, CoreServiceProvider> providers,
        CandidateKey target, CoreUpgradeReport report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(serving);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(report);

        // The target is enabled before the operation is submitted. If the submit is refused later,
        // this enablement is not undone here.
        await enablement.EnableAsync(target, cancellationToken).ConfigureAwait(false);
        // Only the named role's shared serving generation may be drained. Another role must never enter its proof.
        ImmutableArray<CoreRoleCandidate> requested = ImmutableCollectionsMarshal.AsImmutableArray(providers
            .Where(pair => pair.Value.GenerationId == serving.GenerationId)
            .Select(pair => new CoreRoleCandidate(pair.Key, target)).ToArray());
        // Continuations run asynchronously so the background loop that completes this source does
        // not go on to run the caller's code. The source is completed exactly once, with the
        // receipt or the submit exception, before any reporting begins.
        TaskCompletionSource<CoreUpgradeOperation> submitted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The reducer-owned operation is the whole transaction: sync, enable, load, activate, candidate autorun,
        // publish, and recover on pre-publication failure. Start on the host's shared background stopping
        // message loop and wait only to learn whether
        // submit accepted before reporting; the caller's cancellation never aborts an accepted operation, and
        // runtime stopping stops a submit that is still the operation's only owner.
        runtime.RunAsync(
            stopping => SubmitAndReportAsync(
                () => supervisor.SubmitAsync(
                    factory, caller, Guid.NewGuid(), requested,
                    ImmutableArray.Create(new CoreInitialContext(target, 0)), ImmutableArray.Create(new CoreInitialContext(serving.Candidate, 0)), CancellationToken.None), submitted, report, stopping),
            CancellationToken.None);
        // Waits only until the background submit accepts, refuses or throws, not for the upgrade
        // to finish. Cancelling the caller's token ends this wait but leaves the operation started
        // under CancellationToken.None running, and its outcome is still reported.
        return await submitted.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the supervisor already consumed the request as a refusal rather than starting or owning a replacement
    /// transaction. Ordinary coordinator/publication failures are reducer-owned failed/recovered operations; only an
    /// impossible cross-persistence disagreement may stop and retain a committed operation for restart.
    /// </summary>
    internal static bool Refused(CoreUpgradeOperation receipt)
    {
        // Failed counts as a refusal together with Rejected. A Failed receipt returned by submit
        // therefore skips reporting, and its reason travels on the receipt instead.
        return receipt.Phase is CoreUpgradePhase.Rejected or CoreUpgradePhase.Failed;
    }

    /// <summary>
    /// The retained continuation behind one `/core-plugin` request: the host's shared stopping message loop submits
    /// the durable operation, then waits for its terminal result and reports to the asking session. A refused request never
    /// reaches reporting, so the action yields no reply and the refusal rides the submit receipt. Only the
    /// cancellation of host teardown stops reporting; everything else is remembered and contained here because
    /// nobody else observes this background continuation.
    /// </summary>
    /// <param name="submit">Starts the reducer-owned supervisor operation and returns its durable receipt.</param>
    /// <param name="submitted">The caller's pending submit, completed with the receipt or the submit/load failure.</param>
    /// <param name="report">The outcome production and delivery for the accepted operation.</param>
    /// <param name="stopping">The runtime's stopping token, which abandons reporting during teardown.</param>
    private async Task<bool> SubmitAndReportAsync(
        Func<Task<CoreUpgradeOperation>> submit, TaskCompletionSource<CoreUpgradeOperation> submitted, CoreUpgradeReport report, CancellationToken stopping)
    {
        CoreUpgradeOperation receipt;
        try
        {
            receipt = await submit().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            submitted.TrySetException(exception);
            return false;
        }

        submitted.TrySetResult(receipt);
        // The result is set before the refusal check, so the caller learns of acceptance without
        // waiting for the upgrade to finish.
        if (Refused(receipt))
        {
            return false;
        }

        await ReportAsync(receipt.OperationId, report, stopping).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Waits for the operation the request started, asks for its outcome text, persists the owner's choice once
    /// the supervisor commits without moving history, and only then enqueues that resulting text into the asking
    /// session. Delivery retries while the session's service is unavailable, up to the delivery deadline; exceeding
    /// it is logged as a failed delivery; host shutdown still abandons it.
    /// </summary>
    private async Task ReportAsync(Guid operationId, CoreUpgradeReport report, CancellationToken stopping)
    {
        string outcome;
        try
        {
            CoreUpgradeExecutionResult result = await supervisor.WaitForCompletionAsync(operationId, stopping).ConfigureAwait(false);
            outcome = await report.Outcome(result.Operation, stopping).ConfigureAwait(false);
            // The role choice is saved only for a Committed phase. A recovered or failed operation
            // leaves the saved preference as it was, so the next launch keeps the previous
            // provider.
            if (result.Operation.Phase is CoreUpgradePhase.Committed)
            {
                try
                {
                    // The returned value is ignored, and only the listed I/O and data exceptions
                    // are caught. Any other exception skips delivery and falls to the outer
                    // handler, which only logs it.
                    _ = await preferences.RememberAsync(result.Operation.Request.Requested, stopping).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
                {
                    logger.Warning("Core upgrade {OperationId} committed but its role choice was not saved ({ErrorDetails})", operationId, LiveDiagnostics.ExceptionText(exception));
                    // The committed upgrade still stands. This sentence warns the session that the
                    // choice will not survive a restart.
                    outcome = outcome + " The choice was not saved, so the next launch starts the previous one: " + exception.Message;
                }
            }

            await DeliverAsync(token => report.Enqueue(outcome, token), stopping).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Host teardown: nothing waits for the report anymore.
        }
        catch (Exception exception)
        {
            logger.Warning("The outcome of core upgrade {OperationId} was not delivered ({ErrorDetails})", operationId, LiveDiagnostics.ExceptionText(exception));
        }
    }

    /// The owner-upgrade outcome the asking session receives — values and diagnostic text only, no file paths.
    private static string Outcome(CoreUpgradeOperation operation, CoreUpgradeAsk ask, CandidateKey serving)
    {
        return operation.Phase switch
        {
            CoreUpgradePhase.Committed when operation.Diagnostic is { } advisory => $"Core upgrade to {serving.PluginId} {ask.Version} committed and {ask.RoleId} has no provider: {advisory.Message}",
            CoreUpgradePhase.Committed => $"Core upgrade finished: {ask.RoleId} now runs {serving.PluginId} {ask.Version}.",
            CoreUpgradePhase.Recovered => $"Core upgrade to {serving.PluginId} {ask.Version} failed and {ask.RoleId} recovered to {serving.Version}: {operation.Diagnostic?.Message ?? "no diagnostic"}.",
            _ => $"Core upgrade to {serving.PluginId} {ask.Version} ended as {operation.Phase}: {operation.Diagnostic?.Message ?? "no diagnostic"}.",
        };
    }

    /// <summary>
    /// Owner actions, startup recovery, and other callers retain a delivery abstraction while
    /// the supervisor computes completion and invokes this once. No queue for the session is the normal
    /// pre-first-reply/disabled-agent state, not a reason to complete a durable core switch.
    /// </summary>
    internal async Task DeliverAsync(Func<CancellationToken, Task> enqueue, CancellationToken stopping)
    {
        ArgumentNullException.ThrowIfNull(enqueue);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        // Retries every DeliveryRetry, which is 1 s, until DeliveryDeadline, which is 2 min. That
        // allows about 120 attempts if each one fails quickly. The deadline is linked to stopping,
        // so teardown also ends the loop.
        deadline.CancelAfter(DeliveryDeadline);
        while (true)
        {
            try
            {
                await enqueue(deadline.Token).ConfigureAwait(false);
                return;
            }
            catch (CoreServiceUnavailableException)
            {
            }

            // The delay uses the injected TimeProvider, so tests can advance time through the
            // retry loop without real waiting.
            await Task.Delay(DeliveryRetry, time, deadline.Token).ConfigureAwait(false);
        }
    }

    private static readonly TimeSpan DeliveryRetry = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan DeliveryDeadline = TimeSpan.FromMinutes(2);
}

/// <summary>
/// The settled result of retirement: whether the key-exact record was removed in the operation's own transaction, plus its private
/// receipt with durable generation proof. A non-serving key is an owner's prior explicit keep and retires
/// nothing; every other start path fails without removing.
/// </summary>
/// <param name="Operation">The key-exact retirement operation, private receipt only.</param>
/// <param name="Retired">Whether the matched record left the registry in the operation's transaction.</param>
/// <param name="Diagnostic">Its safe, path-free reason when it did not.</param>
internal sealed record CoreRetirementResult(CoreUpgradeOperation Operation, bool Retired, CoreUpgradeDiagnostic? Diagnostic);
