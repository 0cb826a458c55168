/*
 * Holds the saved state of core upgrades: each role's healthy and previous candidate, every
 * upgrade operation with its phase, and the Memory store versions. A separate switch progress
 * record lives in memory only. Every saved change runs through WriteAsync, which loads the ledger
 * once, applies a change function under the writes gate, and saves the whole ledger only when the
 * snapshot or Memory object differs. It then publishes the new objects with volatile writes and
 * signals subscribers. An operation moves one phase at a time, may divert into Recovering, and
 * ends only as Committed, Recovered, Failed or Rejected; an ended operation takes no further
 * change. BeginSwitch, SwitchStep and EndSwitch publish switch progress separately, and it is
 * never saved.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The core-upgrade ledger: the role histories and upgrade operations of this host, the Memory
/// store versions, and the rules an operation's role mapping must keep. Every durable change is
/// saved (plugins/core-upgrades.json) before it is published; the switch progress is live only.
/// </summary>
public sealed class CoreUpgradeLedger : ICoreUpgradeStatus
{
    internal const string AssetName = "core-upgrades.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IPersist persist;
    /// <summary>
    /// Supplies RunId, which marks which operations belong to this run.
    /// </summary>
    private readonly PluginGenerationRegistry generations;
    /// <summary>
    /// Shared by InitializeAsync and WriteAsync; because it is not reentrant, WriteAsync
    /// initializes before taking it.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    /// <summary>
    /// Sent after every completed WriteAsync, whether or not anything changed.
    /// </summary>
    private readonly ChangeSignal changes = new(nameof(CoreUpgradeLedger));
    /// <summary>
    /// Sent on every Publish of switch progress.
    /// </summary>
    private readonly ChangeSignal switchChanges = new(nameof(CoreUpgradeLedger) + ".Switch");
    /// <summary>
    /// Replaced whole, never mutated; lock-free readers use Volatile.Read.
    /// </summary>
    private CoreUpgradeSnapshot current = new([], []);
    /// <summary>
    /// The default, kept when the saved ledger holds no Memory versions.
    /// </summary>
    private MemoryStoreVersionState memoryVersions = new(null!, null!, null, null!, null);
    /// <summary>
    /// Null until the first BeginSwitch, and never saved.
    /// </summary>
    private CoreSwitchProgress? switchProgress;
    private bool initialized;

    public CoreUpgradeLedger(IPersist persist, PluginGenerationRegistry generations)
    {
        this.persist = persist;
        this.generations = generations;
    }

    internal CoreUpgradeSnapshot Current => Volatile.Read(ref current);

    internal MemoryStoreVersionState MemoryVersions => Volatile.Read(ref memoryVersions);

    public Guid RunId => generations.RunId;

    public CoreSwitchProgress Switch => Volatile.Read(ref switchProgress)!;

    /// <summary>
    /// Each read wraps the same switch signal in a new notifier.
    /// </summary>
    public IChangeNotifier SwitchChanges => new SignalNotifier(switchChanges);

    /// <summary>
    /// Set only when the saved ledger fails to parse, recording what was discarded and why.
    /// </summary>
    public PluginSetAsideValue SetAside { get; private set; } = null!;

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) => changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Reads the saved ledger once; a ledger that cannot be read is set aside and the host starts with none.</summary>
    internal async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (initialized) return;
            string? text = await persist.ReadStringAsync(PluginJournal.StoreName, AssetName, cancellationToken).ConfigureAwait(false);
            if (text is not null)
            {
                try
                {
                    // A JSON null document becomes a JsonException, so it is set aside like
                    // malformed text.
                    var saved = JsonSerializer.Deserialize<SavedLedger>(text, Json) ?? throw new JsonException("The ledger is empty.");
                    // Missing arrays deserialize as default ImmutableArrays; they become empty so
                    // later Add and Where calls do not throw.
                    current = new(saved.Roles.IsDefault ? [] : saved.Roles, saved.Operations.IsDefault ? [] : saved.Operations);
                    memoryVersions = saved.MemoryVersions ?? memoryVersions;
                }
                catch (JsonException exception)
                {
                    // Only parse errors are caught. The ledger then starts empty, and the next
                    // saved write overwrites the unreadable file.
                    SetAside = new PluginSetAsideValue("core upgrade ledger", exception.Message, null);
                }
            }
            // Set even after a set-aside, so the file is not read again.
            initialized = true;
        }
        finally { writes.Release(); }
    }

    /// <summary>The Memory versions are kept in the same saved ledger.</summary>
    internal Task InitializeMemoryVersionsAsync(CancellationToken cancellationToken) => InitializeAsync(cancellationToken);

    internal Task<MemoryStoreVersionState> UpdateMemoryVersionsAsync(Func<MemoryStoreVersionState, MemoryStoreVersionState> change,
        CancellationToken cancellationToken)
        => WriteAsync(() =>
        {
            var next = change(MemoryVersions);
            // Returning the same snapshot means only a new Memory object triggers a save;
            // returning the same Memory object saves nothing but still signals.
            return (current, next, next);
        }, cancellationToken);

    /// <summary>
    /// Admits a request as a new Accepted operation of this run; the same request key admitted again
    /// returns its operation, and a different request under that key is a conflict.
    /// </summary>
    internal Task<CoreUpgradeOperation> AdmitAsync(CoreUpgradeRequest request, CancellationToken cancellationToken)
    {
        // Validated and normalized before the gate, so a malformed request throws without touching
        // the ledger.
        request = Freeze(request);
        return WriteAsync(() =>
        {
            // Request keys are searched across all recorded operations, of any run and phase.
            if (current.Operations.FirstOrDefault(item => item.Request.RequestKey == request.RequestKey) is { } existing)
            {
                // Compared in frozen form, so affected roles ["b","a"] and ["a","b","a"] both
                // match a recorded ["a","b"].
                if (existing.Request.Source != request.Source || !existing.Request.Requested.SequenceEqual(request.Requested)
                    || !existing.Request.AffectedRoles.SequenceEqual(request.AffectedRoles, StringComparer.Ordinal))
                    throw new CoreUpgradeConflictException(existing.OperationId);
                // The snapshot is unchanged, so the repeat admission saves nothing.
                return (current, memoryVersions, existing);
            }
            // Effective starts empty, which makes ValidateEffectiveMapping skip its
            // recorded-mapping check until one is stored.
            var operation = new CoreUpgradeOperation(Guid.NewGuid(), RunId, request, CoreUpgradePhase.Accepted,
                request.AffectedRoles, [], null!);
            return (current with { Operations = current.Operations.Add(operation) }, memoryVersions, operation);
        }, cancellationToken);
    }

    /// <summary>
    /// Moves an operation of this run one phase on, or into Recovering from any phase after
    /// preparation; the diagnostic, when given, replaces the recorded one.
    /// </summary>
    internal Task<CoreUpgradeOperation> AdvanceAsync(Guid operationId, CoreUpgradePhase phase,
        CoreUpgradeDiagnostic? diagnostic = null, CancellationToken cancellationToken = default)
        => ChangeAsync(operationId, operation =>
        {
            // Only the very next phase in enum order counts, and nothing past CheckingHealth can
            // be reached here; commit goes through CommitHealthyAsync.
            bool next = phase == operation.Phase + 1 && phase <= CoreUpgradePhase.CheckingHealth;
            // Allowed from any phase after Preparing, Recovering included, which lets a new
            // diagnostic replace the old; earlier phases use BeginStartupRecoveryAsync.
            bool recovering = phase == CoreUpgradePhase.Recovering && operation.Phase > CoreUpgradePhase.Preparing;
            if (!next && !recovering)
                throw new InvalidOperationException($"A core upgrade operation cannot move from {operation.Phase} to {phase}.");
            return operation with { Phase = phase, Diagnostic = diagnostic ?? operation.Diagnostic };
        }, cancellationToken);

    /// <summary>A startup that failed while validating or preparing enters recovery directly.</summary>
    internal Task<CoreUpgradeOperation> BeginStartupRecoveryAsync(Guid operationId, CoreUpgradeDiagnostic diagnostic,
        CancellationToken cancellationToken)
        => ChangeAsync(operationId, operation => operation.Phase is CoreUpgradePhase.Validating or CoreUpgradePhase.Preparing
            ? operation with { Phase = CoreUpgradePhase.Recovering, Diagnostic = diagnostic }
            : throw new InvalidOperationException("Startup recovery begins only from validation or preparation."), cancellationToken);

    /// <summary>
    /// Any phase that has not ended may be marked Failed.
    /// </summary>
    internal Task<CoreUpgradeOperation> RecordFailureAsync(Guid operationId, CoreUpgradeDiagnostic diagnostic,
        CancellationToken cancellationToken = default)
        => ChangeAsync(operationId, operation => operation with { Phase = CoreUpgradePhase.Failed, Diagnostic = diagnostic }, cancellationToken);

    /// <summary>
    /// Records the healthy mapping: the operation ends Committed (Recovered after a recovery) and
    /// each role's healthy candidate becomes the mapped one, the former healthy one its previous.
    /// </summary>
    internal Task<CoreUpgradeOperation> CommitHealthyAsync(Guid operationId, ImmutableArray<CoreRoleCandidate> effective,
        bool recovered, CancellationToken cancellationToken)
        => WriteAsync(() =>
        {
            var operation = Find(operationId);
            // A recovery commits from Recovering and an ordinary upgrade from CheckingHealth; any
            // other run or phase is refused.
            if (operation.RunId != RunId || operation.Phase != (recovered ? CoreUpgradePhase.Recovering : CoreUpgradePhase.CheckingHealth))
                throw new InvalidOperationException("Only this run's operation in its health phase can commit.");
            effective = ValidateEffectiveMapping(operation, effective, recovered);
            var roles = current.Roles;
            foreach (var binding in effective)
            {
                var history = roles.FirstOrDefault(item => item.RoleId == binding.RoleId);
                // A role already healthy on this candidate keeps its history, so Previous is not
                // overwritten with the same candidate.
                if (history?.Healthy == binding.Candidate) continue;
                // For example, with healthy A, committing B gives Healthy B and Previous A. A role
                // with no history gets a null Previous.
                var next = new CoreRoleHistory(binding.RoleId, binding.Candidate, history?.Healthy!);
                roles = history is null ? roles.Add(next) : roles.Replace(history, next);
            }
            // The validated mapping is stored, so later checks compare against it.
            var committed = operation with { Phase = recovered ? CoreUpgradePhase.Recovered : CoreUpgradePhase.Committed, Effective = effective };
            return (new CoreUpgradeSnapshot(roles, current.Operations.Replace(operation, committed)), memoryVersions, committed);
        }, cancellationToken);

    public Task<CoreUpgradeOperation> GetAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Find runs synchronously, so an unknown id throws to the caller rather than returning a
        // faulted task.
        return Task.FromResult(Find(operationId));
    }

    public Task<ImmutableArray<CoreUpgradeOperation>> ListAsync(string roleId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Role ids match ordinally, across operations of every run.
        return Task.FromResult(Current.Operations.Where(item => item.AffectedRoles.Contains(roleId, StringComparer.Ordinal)).ToImmutableArray());
    }

    /// <summary>Starts the live progress of a switch that halts working sessions.</summary>
    internal void BeginSwitch(Guid operationId, string roleId, string incoming, string? fallback, string reason)
        => Publish(new CoreSwitchProgress(operationId, roleId, incoming, fallback, CoreRoleNames.Display(roleId),
            CoreSwitchStep.PauseNewActivity, null, null, null, reason));

    internal void SwitchStep(Guid operationId, CoreSwitchStep step)
    {
        // Only unfinished progress of the same operation advances; Done and Total are cleared for
        // the new step.
        if (Volatile.Read(ref switchProgress) is { Outcome: null } progress && progress.OperationId == operationId)
            Publish(progress with { Step = step, Done = null, Total = null });
    }

    internal void EndSwitch(CoreUpgradeOperation operation, bool ready)
    {
        // Once an outcome is set, later calls are ignored, and progress belonging to another
        // operation is left alone.
        if (Volatile.Read(ref switchProgress) is not { Outcome: null } progress || progress.OperationId != operation.OperationId) return;
        Publish(progress with
        {
            Outcome = ready ? CoreSwitchOutcome.Switched : operation.Phase == CoreUpgradePhase.Recovered ? CoreSwitchOutcome.RolledBack : CoreSwitchOutcome.Failed,
            Reason = ready ? progress.Reason : operation.Diagnostic?.Message ?? progress.Reason,
        });
    }

    /// <summary>True while nothing has been retired yet, so a failure leaves the old core running.</summary>
    internal static bool BeforeRetirement(CoreUpgradePhase phase) => phase <= CoreUpgradePhase.WaitingForSafePoint;

    /// <summary>A mapping names at least one role, each role once, each with a candidate.</summary>
    internal static void RequireBindings(ImmutableArray<CoreRoleCandidate> bindings)
    {
        // For example, two bindings both for role "a" give one distinct id against a length of
        // two, and are rejected.
        if (bindings.IsDefaultOrEmpty || bindings.Any(binding => binding is null || string.IsNullOrWhiteSpace(binding.RoleId) || binding.Candidate is null)
            || bindings.Select(binding => binding.RoleId).Distinct(StringComparer.Ordinal).Count() != bindings.Length)
            throw new ArgumentException("A core role mapping names each role once with a candidate.", nameof(bindings));
    }

    /// <summary>The request as it is recorded: its bindings checked and its affected roles distinct, in ordinal order.</summary>
    internal static CoreUpgradeRequest Freeze(CoreUpgradeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireBindings(request.Requested);
        // Affected roles may name roles without a binding, but must include every requested role.
        if (request.AffectedRoles.IsDefaultOrEmpty || request.Requested.Any(binding => !request.AffectedRoles.Contains(binding.RoleId, StringComparer.Ordinal)))
            throw new ArgumentException("The affected roles must include every requested role.", nameof(request));
        // For example, ["b","a","b"] is stored as ["a","b"].
        return request with { AffectedRoles = [.. request.AffectedRoles.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)] };
    }

    /// <summary>
    /// An effective mapping must name each affected role of the operation once, in ordinal role
    /// order, and (outside recovery) be the mapping the operation recorded.
    /// </summary>
    internal static ImmutableArray<CoreRoleCandidate> ValidateEffectiveMapping(CoreUpgradeOperation operation,
        ImmutableArray<CoreRoleCandidate> effective, bool recovered)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // For example, with affected roles ["a","b"], an effective mapping listing b before a is
        // rejected; a default array is rejected too.
        if (effective.IsDefault
            || !effective.Select(binding => binding.RoleId).SequenceEqual(operation.AffectedRoles.Order(StringComparer.Ordinal), StringComparer.Ordinal)
            || !recovered && !operation.Effective.IsDefaultOrEmpty && !effective.SequenceEqual(operation.Effective))
            throw new InvalidOperationException("The role mapping does not match the core upgrade operation.");
        return effective;
    }

    /// <summary>True when the candidate's manifest declares exactly the roles the mapping gives it.</summary>
    internal static bool CoversExactRoles(ImmutableArray<CoreRoleCandidate> effective, CandidateKey candidate, PluginManifest manifest)
        => effective.Where(binding => binding.Candidate == candidate).Select(binding => binding.RoleId).Order(StringComparer.Ordinal)
            .SequenceEqual(manifest.Roles.Select(role => role.Id).Order(StringComparer.Ordinal), StringComparer.Ordinal);

    /// <summary>
    /// SingleOrDefault also throws if two operations share an id.
    /// </summary>
    private CoreUpgradeOperation Find(Guid operationId)
        => Current.Operations.SingleOrDefault(item => item.OperationId == operationId)
            ?? throw new KeyNotFoundException("The core upgrade ledger has no operation " + operationId + ".");

    private Task<CoreUpgradeOperation> ChangeAsync(Guid operationId, Func<CoreUpgradeOperation, CoreUpgradeOperation> change,
        CancellationToken cancellationToken)
        => WriteAsync(() =>
        {
            var operation = Find(operationId);
            // Rejected counts as ended as well, although nothing in this ledger sets it.
            if (operation.Phase is CoreUpgradePhase.Committed or CoreUpgradePhase.Recovered or CoreUpgradePhase.Rejected or CoreUpgradePhase.Failed)
                throw new InvalidOperationException($"The core upgrade operation has already ended {operation.Phase}.");
            var changed = change(operation);
            return (current with { Operations = current.Operations.Replace(operation, changed) }, memoryVersions, changed);
        }, cancellationToken);

    /// <summary>Saves the changed ledger under the write gate, then publishes it.</summary>
    private async Task<T> WriteAsync<T>(Func<(CoreUpgradeSnapshot Snapshot, MemoryStoreVersionState Memory, T Result)> change,
        CancellationToken cancellationToken)
    {
        // Initialization must come before the gate, because InitializeAsync takes the same gate
        // itself.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        T result;
        try
        {
            // The change runs under the gate against a stable current; if it throws, nothing is
            // saved and no signal is sent.
            var (snapshot, memory, value) = change();
            // Reference comparison: the change functions return the same objects to mean no
            // change.
            if (!ReferenceEquals(snapshot, current) || !ReferenceEquals(memory, memoryVersions))
            {
                // Saved before publishing, so a failed save leaves both fields unchanged and
                // readers never see unsaved state.
                await persist.SaveStringAsync(PluginJournal.StoreName, AssetName,
                    JsonSerializer.Serialize(new SavedLedger(snapshot.Roles, snapshot.Operations, memory), Json), cancellationToken).ConfigureAwait(false);
                Volatile.Write(ref current, snapshot);
                Volatile.Write(ref memoryVersions, memory);
            }
            result = value;
        }
        finally { writes.Release(); }
        // Sent after the gate is released, on every successful write.
        changes.Send();
        return result;
    }

    private void Publish(CoreSwitchProgress progress)
    {
        // Not gated: the last publisher wins.
        Volatile.Write(ref switchProgress, progress);
        switchChanges.Send();
    }

    /// <summary>
    /// The saved shape. A null or missing MemoryVersions leaves the default in place at load.
    /// </summary>
    private sealed record SavedLedger(ImmutableArray<CoreRoleHistory> Roles, ImmutableArray<CoreUpgradeOperation> Operations,
        MemoryStoreVersionState? MemoryVersions);

    /// <summary>
    /// Exposes the switch signal through IChangeNotifier, apart from ledger changes.
    /// </summary>
    private sealed class SignalNotifier(ChangeSignal signal) : IChangeNotifier
    {
        public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback,
            CancellationToken cancellationToken = default) => signal.SubscribeAsync(callback, cancellationToken);
    }
}
