using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Host-owned roles whose selected provider resumes or recovers when the host starts.</summary>
public sealed class CoreRoleSelection
{
    /// <summary>Compatibility diagnostic reported for a provider that fails after activation.</summary>
    public const string FailedReason = "The selected provider failed to load; the previous provider is running.";

    /// <summary>Diagnostic code reported for a candidate whose activation disables itself.</summary>
    public const string SelfDisabledCode = "core-provider-self-disabled";

    /// <summary>Reports a selected plugin that is no longer installed.</summary>
    internal const string MissingReason = "The selected provider is not installed; the previous provider is running.";

    /// <summary>Reports a candidate selected for the next activation.</summary>
    internal const string PendingReason = "The selected provider runs once its switch completes or on the next launch.";

    private readonly ICoreRoleUpgrades upgrades;
    private readonly PluginDiscovery discovery;
    private readonly PluginRuntimeOperations runtime;
    private readonly CoreRolePreferences preferences;
    private readonly CoreCandidateEnablement enablement;
    private readonly PluginHostOptions paths;
    private readonly Serilog.ILogger logger;

    /// <summary>Candidates set aside after a demonstrated bad implementation.</summary>
    internal ImmutableArray<PluginSetAsideValue> SetAside => preferences.SetAside;

    /// <summary>Creates the role view for startup and the selected plugin runtime seam.</summary>
    public CoreRoleSelection(
        CoreUpgradeSupervisor supervisor,
        PluginGenerationRegistry generations,
        PluginPublicationState publication,
        PluginDiscovery discovery,
        PluginRuntimeOperations runtime,
        CoreRolePreferences preferences,
        CoreCandidateEnablement enablement,
        PluginHostOptions paths,
        Serilog.ILogger logger)
        : this(new SupervisorUpgrades(supervisor, generations, publication), discovery, runtime, preferences, enablement, paths, logger)
    {
    }

    /// <summary>Creates a view backed by an explicit provider owner.</summary>
    internal CoreRoleSelection(
        ICoreRoleUpgrades upgrades,
        PluginDiscovery discovery,
        PluginRuntimeOperations runtime,
        CoreRolePreferences preferences,
        CoreCandidateEnablement enablement,
        PluginHostOptions paths,
        Serilog.ILogger logger)
    {
        this.upgrades = upgrades;
        this.discovery = discovery;
        this.runtime = runtime;
        this.preferences = preferences;
        this.enablement = enablement;
        this.paths = paths;
        this.logger = logger;
    }

    /// <summary>Raised after a role selection is committed.</summary>
    internal event EventHandler Changed
    {
        add => preferences.Changed += value;
        remove => preferences.Changed -= value;
    }

    /// <summary>Mandatory role policies.</summary>
    internal CoreRolePolicies Policies => preferences.Policies;

    /// <summary>Known role identifiers.</summary>
    internal IEnumerable<string> RoleIds => Policies.All.Select(static policy => policy.RoleId);

    /// <summary>
    /// Requests activation of a candidate for one role and the roles moving with it. Returning null
    /// means the candidate was already serving, so no upgrade was submitted.
    /// </summary>
    internal async Task<Guid?> SelectAsync(
        PluginGenerationFactory factory,
        Guid callerGenerationId,
        string roleId,
        CandidateKey candidate,
        CancellationToken cancellationToken = default)
    {
        // A null return means every requested role already runs the candidate; the choice has been
        // remembered and nothing was submitted.
        var (requested, serving, resolved) = await PlanAsync(roleId, candidate, cancellationToken).ConfigureAwait(false);
        if (resolved)
        {
            return null;
        }

        // The fallback is the role's current provider, captured during planning, so a failed
        // switch returns to exactly what was serving before.
        var (receipt, _) = await EnableAndSubmitAsync(factory, callerGenerationId, requested, candidate, _ => Task.FromResult<CandidateKey>(serving), cancellationToken).ConfigureAwait(false);
        return Accepted(receipt, requested, candidate);
    }

    /// <summary>
    /// Plans, submits, and waits for one role switch as a unit — blocking until the operation
    /// completes — so a caller needing the outcome never touches the supervisor seam. The
    /// supervisor still owns the switch; closing the wait abandons the call, not the operation.
    /// </summary>
    /// <returns>
    /// The phase the operation reached. <see cref="CoreUpgradePhase.Committed"/> when the
    /// candidate was already serving (nothing was submitted); a rejected or failed phase means
    /// the switch did not commit and the provider is unchanged.
    /// </returns>
    /// <exception cref="InvalidOperationException">The switch could not be planned.</exception>
    internal async Task<CoreUpgradePhase> SwitchAsync(
        PluginGenerationFactory factory,
        Guid callerGenerationId,
        string roleId,
        CandidateKey candidate,
        CancellationToken cancellationToken)
    {
        // Planning throws InvalidOperationException for an unknown provider, an uninstalled or
        // unfit candidate, or a role set the policies reject; none of these reach the supervisor.
        var (requested, serving, resolved) = await PlanAsync(roleId, candidate, cancellationToken).ConfigureAwait(false);
        if (resolved)
        {
            return CoreUpgradePhase.Committed;
        }

        var (receipt, completion) = await EnableAndSubmitAsync(factory, callerGenerationId, requested, candidate, _ => Task.FromResult<CandidateKey>(serving), cancellationToken).ConfigureAwait(false);
        // A rejected or failed receipt is returned as a phase rather than thrown, unlike
        // SelectAsync. Cancelling here ends only the wait; the submitted operation keeps running
        // under the supervisor.
        return Refused(receipt) ? receipt.Phase : await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Validates a switch and resolves whether the candidate is already serving.</summary>
    private async Task<(ImmutableArray<CoreRoleCandidate> Requested, CandidateKey Serving, bool Resolved)> PlanAsync(
        string roleId,
        CandidateKey candidate,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        ArgumentNullException.ThrowIfNull(candidate);
        // Called only for its check: an unknown role id makes Policies.Get fail before any
        // preferences or providers are read.
        Policies.Get(roleId);
        // Preferences must be loaded before Validate reads preferences.Current and before
        // RememberAsync writes to it.
        await preferences.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var providers = await upgrades.ProvidersAsync(cancellationToken).ConfigureAwait(false);
        // A role with no running provider cannot be switched, because the supervisor needs a
        // serving candidate to fall back to.
        if (!providers.TryGetValue(roleId, out var serving))
        {
            throw new InvalidOperationException($"No provider serves {roleId} yet.");
        }

        var inventory = await discovery.ScanAsync(cancellationToken).ConfigureAwait(false);
        // The candidate is matched on its full key across every family, so another version or
        // source location of the same plugin does not count as installed.
        var installed = inventory.Families.SelectMany(static family => family.Candidates).FirstOrDefault(item => item.Key == candidate)
            ?? throw new InvalidOperationException($"{candidate.PluginId} {candidate.Version} is not installed.");
        if (!installed.Manifest.Roles.Any(role => role.Id == roleId))
        {
            throw new InvalidOperationException($"{candidate.PluginId} {candidate.Version} does not provide {roleId}.");
        }

        // Only the first problem is reported; any problem at all blocks the switch.
        if (!installed.Problems.IsEmpty)
        {
            throw new InvalidOperationException($"{candidate.PluginId} {candidate.Version} cannot run: {installed.Problems[0].Message}");
        }

        // The requested set starts with roleId and then adds every other role that shares its
        // generation and that the candidate also provides. Moving one of those roles alone would
        // split that generation.
        var requested = Requested(roleId, candidate, installed.Manifest, providers);
        Validate(requested);
        // Resolved only when every role in the set, not just roleId, already runs the candidate.
        // Otherwise the whole set is submitted, including roles that already match.
        if (requested.All(binding => providers.TryGetValue(binding.RoleId, out var provider) && provider.Candidate == binding.Candidate))
        {
            // Remembering here keeps a choice that is already serving from being lost, because no
            // commit will follow to store it.
            await preferences.RememberAsync(requested, cancellationToken).ConfigureAwait(false);
            return (requested, serving.Candidate, true);
        }

        return (requested, serving.Candidate, false);
    }

    /// <summary>
    /// Enables the target, resolves the provider to fall back to, then submits its switch.
    /// Enabling publishes to the caller's own generation — safe because nothing runs in the
    /// requester while it awaits a Management reply, so the caller blocks on the switch rather
    /// than racing it.
    /// </summary>
    /// <remarks>
    /// Enabling must succeed before the switch is submitted, so a switch never activates a
    /// provider the registry then refuses.
    /// </remarks>
    private async Task<(CoreUpgradeOperation Receipt, Task<CoreUpgradePhase> Completion)> EnableAndSubmitAsync(
        PluginGenerationFactory factory,
        Guid callerGenerationId,
        ImmutableArray<CoreRoleCandidate> requested,
        CandidateKey candidate,
        Func<CancellationToken, Task<CandidateKey>> recovery,
        CancellationToken cancellationToken)
    {
        // Enabling runs before the recovery candidate is resolved and before submission. If
        // enabling throws, nothing is submitted and the candidate stays out of the switch.
        await enablement.EnableAsync(candidate, cancellationToken).ConfigureAwait(false);
        var serving = await recovery(cancellationToken).ConfigureAwait(false);
        // RunContinuationsAsynchronously keeps the caller's awaits from running inline inside
        // SubmitAndCompleteAsync, where they could block its completion and preference write.
        var submitted = new TaskCompletionSource<CoreUpgradeOperation>(TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource<CoreUpgradePhase>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both sources may fault with nobody awaiting them. SelectAsync and ReloadAsync discard
        // the completion task, and the submitted task is abandoned if the caller cancels its wait.
        Observe(submitted.Task);
        Observe(completed.Task);
        // The work runs under CancellationToken.None and is not awaited, so the caller's
        // cancellation cannot abort the submission or the wait; only the runtime's stopping token
        // ends it. The caller waits only until the receipt exists.
        runtime.RunAsync(stopping => SubmitAndCompleteAsync(factory, callerGenerationId, requested, candidate, serving, submitted, completed, stopping), CancellationToken.None);
        // Cancelling this wait abandons the call but not the submission, which may still be
        // accepted and commit.
        return (await submitted.Task.WaitAsync(cancellationToken).ConfigureAwait(false), completed.Task);
    }

    /// <summary>Keeps a result that nobody will observe from reading as an unobserved fault.</summary>
    private static void Observe(Task task) => task.ContinueWith(
        static faulted => _ = faulted.Exception,
        CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    /// <summary>Converts a refused receipt into a caller exception; accepted receipts yield their id.</summary>
    private static Guid Accepted(CoreUpgradeOperation receipt, ImmutableArray<CoreRoleCandidate> requested, CandidateKey candidate)
    {
        if (!Refused(receipt))
        {
            return receipt.OperationId;
        }

        // Only requested[0] is named. That is the role the caller asked for in SelectAsync, and
        // the ordinally first role in ReloadAsync.
        throw new InvalidOperationException($"The switch of {requested[0].RoleId} to {candidate.PluginId} {candidate.Version} was refused: {receipt.Diagnostic?.Message ?? receipt.Phase.ToString()}");
    }

    private static bool Refused(CoreUpgradeOperation receipt) => receipt.Phase is CoreUpgradePhase.Rejected or CoreUpgradePhase.Failed;

    /// <summary>Submits an already-enabled target and remembers the role choice once it commits.</summary>
    private async Task<bool> SubmitAndCompleteAsync(
        PluginGenerationFactory factory,
        Guid callerGenerationId,
        ImmutableArray<CoreRoleCandidate> requested,
        CandidateKey target,
        CandidateKey serving,
        TaskCompletionSource<CoreUpgradeOperation> submitted,
        TaskCompletionSource<CoreUpgradePhase> completed,
        CancellationToken stopping)
    {
        CoreUpgradeOperation receipt;
        try
        {
            // A throw during submission faults both sources. The caller then sees the exception
            // and no operation id exists.
            receipt = await upgrades.SubmitAsync(factory, callerGenerationId, requested, target, serving).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // TrySet is used because each source is completed exactly once on every path, and a
            // second completion would otherwise throw.
            submitted.TrySetException(exception);
            completed.TrySetException(exception);
            return false;
        }

        // The receipt is published before the completion wait starts, so the caller can return as
        // soon as the supervisor accepts the operation.
        submitted.TrySetResult(receipt);
        if (Refused(receipt))
        {
            // A refused receipt is also the final outcome, so completion is settled at once and
            // nothing is waited on.
            completed.TrySetResult(receipt.Phase);
            return false;
        }

        try
        {
            var result = await upgrades.WaitForCompletionAsync(receipt.OperationId, stopping).ConfigureAwait(false);
            if (result.Operation.Phase == CoreUpgradePhase.Committed)
            {
                // The choice is stored from the operation's own request, not the local set, and
                // only after a commit. Any other phase leaves the stored choice unchanged.
                await preferences.RememberAsync(result.Operation.Request.Requested, stopping).ConfigureAwait(false);
            }
            else
            {
                logger.Warning(
                    "Core role switch {OperationId} to {PluginId} {Version} ended as {Phase}; {RoleId} keeps its previous provider ({Diagnostic})",
                    receipt.OperationId,
                    target.PluginId,
                    target.Version,
                    result.Operation.Phase,
                    requested[0].RoleId,
                    result.Operation.Diagnostic?.Message ?? "no diagnostic");
            }

            completed.TrySetResult(result.Operation.Phase);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            completed.TrySetCanceled(stopping);
        }
        catch (Exception exception)
        {
            logger.Warning("Core role switch {OperationId} did not complete its role choice ({ErrorDetails})", receipt.OperationId, LiveDiagnostics.ExceptionText(exception));
            completed.TrySetException(exception);
        }

        // True means the operation was accepted, whatever phase it later reached.
        return true;
    }

    /// <summary>Resets one selectable role to its bundled implementation.</summary>
    internal Task<Guid?> UseBundledAsync(
        PluginGenerationFactory factory,
        Guid callerGenerationId,
        string roleId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        // Roles without a bundled default cannot be reset and throw here before any planning.
        var bundled = Policies.Get(roleId).BundledDefault ?? throw new InvalidOperationException($"{roleId} has no bundled default.");
        return SelectAsync(factory, callerGenerationId, roleId, bundled, cancellationToken);
    }

    /// <summary>Requests an operator-directed activation of one installed candidate.</summary>
    internal async Task<Guid> ReloadAsync(
        PluginGenerationFactory factory,
        Guid callerGenerationId,
        CandidateKey candidate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Reload skips PlanAsync, so it has no install, problem or policy checks and no
        // already-serving shortcut; every call submits a switch.
        var providers = await upgrades.ProvidersAsync(cancellationToken).ConfigureAwait(false);

        // Every role the candidate currently serves moves to it together: a reload replaces the
        // whole generation, several roles can point at the same candidate, and reloading one
        // alone would split the reloaded roles onto two generations. The roles are the map's
        // keys rather than its bindings', so a mismatched entry still reports its role by name.
        var requested = providers
            .Where(pair => pair.Value.Candidate == candidate)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new CoreRoleCandidate(pair.Key, candidate))
            .ToImmutableArray();
        // Empty when the candidate serves no role, which includes any candidate that is not
        // running.
        if (requested.IsEmpty)
        {
            throw new InvalidOperationException($"{candidate.PluginId} {candidate.Version} serves no core role.");
        }

        // Unlike a plain switch, the fallback comes from the supervisor and is resolved after
        // enabling. The current provider is the candidate itself, so it cannot be the fallback.
        var (receipt, _) = await EnableAndSubmitAsync(factory, callerGenerationId, requested, candidate, token => upgrades.RecoveryCandidateAsync(requested[0].RoleId, requested, token), cancellationToken).ConfigureAwait(false);
        return Accepted(receipt, requested, candidate);
    }

    /// <summary>Validates an exact role set against the stored choices without saving it.</summary>
    private void Validate(ImmutableArray<CoreRoleCandidate> requested)
    {
        var current = preferences.Current;
        // This is a working copy, so the stored preferences are never changed by validation.
        var choices = current.Preferences.ToDictionary(item => item.RoleId, StringComparer.Ordinal);
        foreach (var pair in requested)
        {
            // Choosing the bundled default is stored as Bundled with no candidate, so the role
            // follows the policy's default rather than pinning that key.
            choices[pair.RoleId] = Policies.Get(pair.RoleId).BundledDefault == pair.Candidate
                ? new CoreRolePreference(pair.RoleId, CoreRoleChoice.Bundled, null)
                : new CoreRolePreference(pair.RoleId, CoreRoleChoice.Explicit, pair.Candidate);
        }

        try
        {
            // Resolve over the merged choices catches conflicts with roles outside the request.
            // Its InvalidOperationException is re-raised naming the requested candidate and role.
            Policies.Resolve(current with { Preferences = ImmutableCollectionsMarshal.AsImmutableArray(choices.Values.ToArray()) });
        }
        catch (InvalidOperationException exception)
        {
            throw new InvalidOperationException($"{requested[0].Candidate.PluginId} {requested[0].Candidate.Version} cannot serve {requested[0].RoleId}: {exception.Message}", exception);
        }
    }

    /// <summary>Resolves one role switch to its exact requested role set.</summary>
    internal static ImmutableArray<CoreRoleCandidate> Requested(
        string roleId,
        CandidateKey target,
        PluginManifest manifest,
        IReadOnlyDictionary<string, CoreServiceProvider> running)
    {
        // The indexer throws when roleId has no running provider; PlanAsync checks this before
        // calling.
        var provider = running[roleId];
        var requested = new List<CoreRoleCandidate> { new(roleId, target) };
        requested.AddRange(Moving(roleId, provider, manifest, running).Select(role => new CoreRoleCandidate(role, target)));
        return ImmutableCollectionsMarshal.AsImmutableArray(requested.ToArray());
    }

    /// <summary>Other roles served by the same provider generation whose contract the target also implements.</summary>
    private static IEnumerable<string> Moving(string roleId, CoreServiceProvider provider, PluginManifest manifest, IReadOnlyDictionary<string, CoreServiceProvider> running) =>
        running.Where(pair => pair.Key != roleId && pair.Value.GenerationId == provider.GenerationId && manifest.Roles.Any(role => role.Id == pair.Key))
            .Select(static pair => pair.Key)
            .Order(StringComparer.Ordinal);

    /// <summary>
    /// The diagnostic to report for an implementation that disabled itself while being selected for
    /// a role, or null when the role is not in that state. Read from the switch that selected the
    /// candidate, not the live failure record, so the complaint survives the restart it provokes
    /// instead of turning into "the last switch committed" once a healthy implementation serves.
    /// </summary>
    public static string? SelfDisabledReason(CoreRoleSnapshot role)
    {
        ArgumentNullException.ThrowIfNull(role);
        var selected = role.Selected;
        // A role already running its selection has no self-disabled complaint, even if the last
        // switch recorded one.
        if (selected is null || role.Running?.Candidate == selected)
        {
            return null;
        }

        var diagnostic = role.LastSwitch?.Diagnostic;
        // The diagnostic must name the selected candidate, so a stale self-disable from a
        // different candidate is not reported.
        return diagnostic is not null && diagnostic.Code == SelfDisabledCode && diagnostic.Candidate == selected
            ? diagnostic.Message
            : null;
    }

    /// <summary>Describes a selection that is not the running implementation, or null when it is.</summary>
    private static string? Reason(CandidateKey? selected, CandidateKey? running, IReadOnlyCollection<PluginDiscoveredCandidate> installed, Func<CandidateKey, bool> failed)
    {
        // No reason is given without a running provider, so a role that has not started yet shows
        // no pending or missing text.
        if (selected is null || running is null || selected == running)
        {
            return null;
        }

        // Failure is checked before installation, so a failed candidate that is still installed
        // reports as failed rather than pending.
        if (failed(selected))
        {
            return FailedReason;
        }

        return installed.Any(item => item.Key == selected) ? PendingReason : MissingReason;
    }

    /// <summary>Projects the roles using this host's policies, stored choices, and paths.</summary>
    internal ImmutableArray<CoreRoleSnapshot> Project(PluginDiscoverySnapshot? inventory, PluginPublication published, Func<CandidateKey, bool> failed, Func<CandidateKey, bool>? fallback = null, Func<CandidateKey, PluginLoadRecord?>? lastLoad = null) =>
        Project(Policies, preferences.CurrentOrNull, inventory, published, failed, paths, fallback, lastLoad);

    /// <summary>Projects policies, stored choices, inventory, and running roles into exact candidate sets.</summary>
    internal static ImmutableArray<CoreRoleSnapshot> Project(CoreRolePolicies policies, CoreRolePreferenceSnapshot? saved, PluginDiscoverySnapshot? inventory, PluginPublication published, Func<CandidateKey, bool> failed, PluginHostOptions paths, Func<CandidateKey, bool>? fallback = null, Func<CandidateKey, PluginLoadRecord?>? lastLoad = null)
    {
        // These defaults are applied before the null checks, so a null fallback or lastLoad means
        // "never a fallback" and "no load record" rather than an error.
        fallback ??= static _ => false;
        lastLoad ??= static _ => null;
        ArgumentNullException.ThrowIfNull(policies);
        ArgumentNullException.ThrowIfNull(published);
        ArgumentNullException.ThrowIfNull(failed);
        ArgumentNullException.ThrowIfNull(paths);
        var running = published.CoreServiceProviders;
        // With no saved preferences every role shows no selection, so Reason returns null for all
        // of them.
        var selected = saved is null ? ImmutableArray<CoreRoleCandidate>.Empty : policies.Resolve(saved);
        var candidates = inventory?.Families.SelectMany(static family => family.Candidates).ToArray() ?? [];
        var roles = ImmutableArray.CreateBuilder<CoreRoleSnapshot>();
        foreach (var policy in policies.All.OrderBy(static policy => policy.RoleId, StringComparer.Ordinal))
        {
            var preference = saved?.Preferences.FirstOrDefault(item => item.RoleId == policy.RoleId);
            var candidate = selected.FirstOrDefault(binding => binding.RoleId == policy.RoleId)?.Candidate;
            running.TryGetValue(policy.RoleId, out var provider);
            // Candidates are ordered newest version first by plugin version precedence, with ties
            // broken by source location in ordinal order.
            var choices = candidates.Where(item => item.Manifest.Roles.Any(role => role.Id == policy.RoleId)).OrderByDescending(static item => PluginVersion.Parse(item.Key.Version), PluginVersion.Precedence).ThenBy(static item => item.Key.SourceLocation, StringComparer.Ordinal)
                .Select(item =>
                {
                    var user = paths.IsUserInstalled(item.Key);
                    // Anything not user-installed is always marked as a fallback; user installs
                    // are marked only when the fallback predicate says so.
                    return new CoreRoleCandidateSnapshot(item.Key, item.Manifest.Name, item.Key == policy.BundledDefault, user, failed(item.Key), provider is null ? [] : ImmutableCollectionsMarshal.AsImmutableArray(Moving(policy.RoleId, provider, item.Manifest, running).ToArray())) { Fallback = !user || fallback(item.Key), Description = item.Manifest.Description, ToolDeclarations = PluginToolDeclarations.From(item.Manifest), LastLoad = lastLoad(item.Key) };
                }).ToImmutableArray();
            // The selection kind is Bundled unless a saved Explicit preference exists, which
            // includes roles with no saved preference at all.
            roles.Add(new CoreRoleSnapshot(policy.RoleId, policy.Required, preference?.Choice == CoreRoleChoice.Explicit ? CoreRoleSelectionKind.Explicit : CoreRoleSelectionKind.Bundled, candidate, policy.BundledDefault, Running(provider, published), Reason(candidate, provider?.Candidate, candidates, failed), choices));
        }

        return roles.ToImmutable();
    }

    /// <summary>Describes the running generation using only verified build identity.</summary>
    private static PluginActiveGeneration? Running(CoreServiceProvider? provider, PluginPublication published)
    {
        if (provider is null)
        {
            return null;
        }

        // A build identity is attached only when the published generation for that plugin is the
        // same generation the provider runs. Otherwise it is left null rather than borrowed from
        // another generation.
        return published.Generations.TryGetValue(provider.Candidate.PluginId, out var generation) && generation.GenerationId == provider.GenerationId
            ? new PluginActiveGeneration(provider.Candidate, provider.GenerationId, generation.BuildIdentity)
            : new PluginActiveGeneration(provider.Candidate, provider.GenerationId, null);
    }

    /// <summary>Supplies an owned provider map and submits an exact role-set request.</summary>
    internal interface ICoreRoleUpgrades
    {
        /// <summary>Reads the current core provider map.</summary>
        Task<ImmutableDictionary<string, CoreServiceProvider>> ProvidersAsync(CancellationToken cancellationToken);

        /// <summary>Submits an exact replacement over roles currently sharing the target's generation.</summary>
        Task<CoreUpgradeOperation> SubmitAsync(
            PluginGenerationFactory factory,
            Guid callerGenerationId,
            ImmutableArray<CoreRoleCandidate> requested,
            CandidateKey target,
            CandidateKey serving);

        /// <summary>Waits until the supervisor records an operation's terminal phase.</summary>
        Task<CoreUpgradeExecutionResult> WaitForCompletionAsync(Guid operationId, CancellationToken cancellationToken);

        /// <summary>Resolves a role's recovery fallback for an explicit switch.</summary>
        Task<CandidateKey> RecoveryCandidateAsync(string roleId, ImmutableArray<CoreRoleCandidate> requested, CancellationToken cancellationToken);
    }

    /// <summary>Adapts the supervisor's existing submission and completion APIs to Management callers.</summary>
    private sealed class SupervisorUpgrades(
        CoreUpgradeSupervisor supervisor,
        PluginGenerationRegistry generations,
        PluginPublicationState publication) : ICoreRoleUpgrades
    {
        /// <summary>Loads the current provider map.</summary>
        public async Task<ImmutableDictionary<string, CoreServiceProvider>> ProvidersAsync(CancellationToken cancellationToken) => (await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).CoreServiceProviders;

        /// <summary>
        /// Submits through the hosted generation that actually holds the caller, not through
        /// whichever generation happens to be public. Requests carrying a generation no active
        /// host owns are refused outright.
        /// </summary>
        public Task<CoreUpgradeOperation> SubmitAsync(PluginGenerationFactory factory, Guid callerGenerationId, ImmutableArray<CoreRoleCandidate> requested, CandidateKey target, CandidateKey serving)
        {
            ArgumentNullException.ThrowIfNull(factory);
            // The caller's generation must be one live owner. Submitting through the public
            // generation could attach the operation to a host that does not hold the caller.
            var owner = generations.Capture().SingleOrDefault(owner => owner.Lifetime.GenerationId == callerGenerationId)
                ?? throw new InvalidOperationException("The requesting plugin-management generation is not active.");

            // A fresh operation id is minted on every call, and the supervisor call is not
            // cancellable from here.
            return supervisor.SubmitAsync(
                factory,
                owner,
                Guid.NewGuid(),
                requested,
                ImmutableCollectionsMarshal.AsImmutableArray([new CoreInitialContext(target, 0, null, null)]),
                ImmutableCollectionsMarshal.AsImmutableArray([new CoreInitialContext(serving, 0, null, null)]),
                CancellationToken.None);
        }

        /// <summary>Delegates waiting for the operation's outcome to the supervisor.</summary>
        public Task<CoreUpgradeExecutionResult> WaitForCompletionAsync(Guid operationId, CancellationToken cancellationToken) => supervisor.WaitForCompletionAsync(operationId, cancellationToken);

        /// <summary>Delegates recovery fallback selection to the supervisor.</summary>
        public Task<CandidateKey> RecoveryCandidateAsync(string roleId, ImmutableArray<CoreRoleCandidate> requested, CancellationToken cancellationToken) => supervisor.RecoveryCandidateAsync(roleId, requested, cancellationToken);
    }
}
