/*
 * Prepares a live core-role upgrade by checking that the admitted plan still matches the ledger
 * and the plugin generation graph. It then works in a fixed order: it optionally halts working
 * sessions, fences service calls (and suspends lifecycle callbacks when plugin management is
 * affected), waits for both to drain, acquires core reservations and prepares three activation
 * plans. On failure everything acquired so far is released and the exception propagates. On
 * success PreparedCoreUpgrade owns those resources, and its execution and retirement claims make
 * disposal wait for those phases before anything is released.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;

public sealed class CoreUpgradePreparation(PluginTransitionReservations reservations,
  PluginDiscovery discovery, PluginGenerationRegistry generations,
  CoreUpgradeLedger ledger, CoreActivationPlanner planner,
  PluginLifecycleCallbacks callbacks, CoreServiceRouter services,
  CoreCandidateEnablement enablement, WorkStops workStops)
{
  /// <summary>
  /// The operation must be the ledger's preparing operation for this run. The recovery argument is
  /// replaced by the mapping ValidateEffectiveMapping returns. A disabled requested candidate, or a
  /// candidate with no installed package, raises CorePreparationException before anything is
  /// acquired.
  /// </summary>
  internal async Task<PreparedCoreUpgrade> PrepareAsync(Guid operationId,
    CoreUpgradeAdmissionPlan admitted,
    ImmutableArray<CoreRoleCandidate> recovery,
    CancellationToken cancellationToken = default)
  {
    var operation = Current();
    var enabled = await enablement.ReadAsync(cancellationToken).ConfigureAwait(false);
    // Takes the first requested candidate that the enablement predicate rejects; null means every
    // requested candidate is enabled.
    var disabled = operation.Request.Requested.Select(binding => binding.Candidate)
      .FirstOrDefault(candidate => !enabled(candidate));
    if (disabled is not null) throw new CorePreparationException(disabled,
      "disabled", ImmutableArray.Create(new PluginDiscoveryProblem(
        disabled.SourceLocation, "core-candidate-disabled",
        $"{disabled.PluginId} {disabled.Version} is disabled; enable it before upgrading to it.")));
    CoreUpgradeLedger.ValidateEffectiveMapping(
      operation, admitted.Effective, recovered: false);
    recovery = CoreUpgradeLedger.ValidateEffectiveMapping(
      operation, recovery, recovered: true);
    // The flattened scan feeds the local PackagesFor, so it must be captured before the package
    // lists are built.
    var installedScan = await discovery.ScanAsync(cancellationToken).ConfigureAwait(false);
    var installed = installedScan.Families.SelectMany(family => family.Candidates).ToArray();
    var requestedPackages = PackagesFor(admitted.Effective);
    var recoveryPackages = PackagesFor(recovery);
    var expectedRevision = generations.CaptureRevision();
    EnsureAdmitted(admitted, expectedRevision);
    // The scope is built from the admitted affected plugins plus the recovery plugin ids. The
    // check below rejects it if Affected differs from the admitted list in content or order, so
    // recovery may widen reservations but not the mutation.
    var scope = PluginTransitionScope.Create(admitted.Scope.Affected
      .Concat(recovery.Select(binding => binding.Candidate.PluginId)), installed,
      requestedPackages.Concat(recoveryPackages), expectedRevision.Generations);
    if (!scope.Affected.SequenceEqual(admitted.Scope.Affected)) throw new InvalidOperationException(
      "The recovery graph changes the admitted mutation scope; admit a new plan.");
    // Baseline revision over the reserved plugins that CurrentExpecting compares against after
    // reservation and after planning.
    var expected = expectedRevision.RestrictTo(scope.Reserved);
    // Each handle stays null until acquired, so the catch block releases only what this attempt
    // actually obtained.
    IDisposable? reservation = null;
    PluginLifecycleCallbacks.Suspension? suspension = null;
    CoreServiceCalls.Fence? serviceFence = null;
    PreparedCoreActivation? requestedPlan = null;
    PreparedCoreActivation? recoveryPlan = null;
    PreparedCoreActivation? coldPlan = null;
    Guid? workStop = null;
    try
    {
      // Only session-affecting upgrades record a switch in the ledger and stop work.
      // recovery.Single needs exactly one recovery binding for the first requested role.
      if (TouchesSessions(operation, scope, expectedRevision))
      {
        var named = operation.Request.Requested[0];
        var reason = "Replacing " + string.Join(", ",
          operation.Request.Requested.Select(item => item.RoleId + " with " +
            item.Candidate.Version));
        ledger.BeginSwitch(operationId, named.RoleId, Display(requestedPackages, named.Candidate),
          Display(recoveryPackages, recovery.Single(binding => binding.RoleId == named.RoleId)
            .Candidate), reason);
        // The callback records the HaltWorkingSessions step in the ledger. The returned request id
        // is kept so a later failure can end the stop.
        workStop = await workStops.StopWorkAsync(WorkStopOperation.CoreReplacement, reason,
          true, () => ledger.SwitchStep(
            operationId, CoreSwitchStep.HaltWorkingSessions),
          cancellationToken: cancellationToken).ConfigureAwait(false);
      }
      // Service calls are fenced and drained before reservations are taken; both drains run
      // concurrently, and the suspension drain is skipped when plugin management is untouched.
      serviceFence = services.Fence(operation.AffectedRoles);
      if (operation.AffectedRoles.Contains("core.plugin-management"))
      {
        suspension = callbacks.Suspend();
      }
      await Task.WhenAll(serviceFence.WaitForDrainAsync(cancellationToken),
        suspension?.WaitForDrainAsync(cancellationToken) ?? Task.CompletedTask)
        .ConfigureAwait(false);
      reservation = await reservations.AcquireCoreAsync(scope.Reserved,
        scope.Roles.Concat(operation.AffectedRoles), cancellationToken).ConfigureAwait(false);
      // Rechecks after the reservation is granted, so a generation change while waiting for it
      // aborts preparation.
      CurrentExpecting(expected);
      requestedPlan = await planner.PrepareAsync(operationId,
        admitted.Effective, requestedPackages, prepareRecovery: false,
        cancellationToken).ConfigureAwait(false);
      recoveryPlan = await planner.PrepareAsync(operationId, recovery, recoveryPackages,
        prepareRecovery: true, cancellationToken).ConfigureAwait(false);
      coldPlan = await planner.PrepareAsync(operationId, recovery, recoveryPackages,
        prepareRecovery: true, cancellationToken).ConfigureAwait(false);
      // Rechecks once more after all three plans exist, so a change during planning disposes them
      // through the catch block.
      CurrentExpecting(expected);
      return new PreparedCoreUpgrade(reservations, reservation, suspension, serviceFence,
        requestedPlan, recoveryPlan, coldPlan, expected, scope, workStops, workStop,
        ledger);
    }
    catch
    {
      try
      {
        // Disposes only the plans that were created. If this disposal throws, the finally block
        // still releases the rest, but that new exception replaces the original.
        await Task.WhenAll(new PreparedCoreActivation?[] { requestedPlan, recoveryPlan, coldPlan }
          .OfType<PreparedCoreActivation>()
          .Select(plan => plan.DisposeAsync().AsTask()))
            .ConfigureAwait(false);
      }
      finally
      {
        reservation?.Dispose();
        serviceFence?.Dispose();
        suspension?.Dispose();
        // The work stop is ended as not completed, and any failure is only logged so the rethrow
        // below still happens.
        if (workStop is { } request) await EndWorkStopQuietlyAsync(request)
          .ConfigureAwait(false);
      }
      throw;
    }

    // Honours cancellation first. Single throws if the id matches no operation or several, and a
    // stale run or a phase other than Preparing is rejected.
    CoreUpgradeOperation Current()
    {
      cancellationToken.ThrowIfCancellationRequested();
      var result = ledger.Current.Operations.Single(item => item.OperationId == operationId);
      if (result.RunId != generations.RunId || result.Phase != CoreUpgradePhase.Preparing)
      {
        throw new InvalidOperationException("Live preparation requires the current preparing operation.");
      }
      return result;
    }
    void CurrentExpecting(PluginGenerationRevision reserved)
    {
      Current();
      var current = generations.CaptureRevision();
      EnsureAdmitted(admitted, current);
      if (!reserved.EquivalentTo(current.RestrictTo(scope.Reserved)))
        throw new InvalidOperationException("A reserved prerequisite changed during preparation.");
    }
    // Duplicate candidates collapse to one package. SingleOrDefault throws if the scan holds two
    // packages with the same key.
    ImmutableArray<PluginDiscoveredCandidate> PackagesFor(ImmutableArray<CoreRoleCandidate> mapping)
    {
      return mapping.Select(binding => binding.Candidate).Distinct().Select(candidate =>
        installed.SingleOrDefault(package => package.Key == candidate)
          ?? throw new CorePreparationException(candidate, "Missing installed package",
          ImmutableArray<PluginDiscoveryProblem>.Empty)).ToImmutableArray();
    }
  }

  Task EndWorkStopQuietlyAsync(Guid request) => EndWorkStopQuietlyAsync(workStops, request, false);
  /// <summary>
  /// Logs a failure to end the work stop as a warning instead of throwing, so cleanup paths
  /// continue past it.
  /// </summary>
  internal static async Task EndWorkStopQuietlyAsync(WorkStops workStops, Guid request,
    bool completed)
  {
    try { await workStops.EndAsync(request, completed).ConfigureAwait(false); }
    catch (Exception error) { Serilog.Log.Warning("Core upgrade could not end work-stop request {RequestId}: {ErrorDetails}",
      request, LiveDiagnostics.ExceptionText(error)); }
  }
  /// <summary>
  /// True when a session role is directly affected, or when any generation owned by an affected
  /// plugin declares core.sessions, even if that role is not in the request.
  /// </summary>
  static bool TouchesSessions(CoreUpgradeOperation operation, PluginTransitionScope scope,
    PluginGenerationRevision physical) => operation.AffectedRoles.Any(role =>
      role is "core.sessions" or "core.session-store") ||
    physical.Generations.Any(state => scope.Affected.Contains(state.Owner.Candidate.PluginId) &&
      state.Owner.Manifest.Roles.Any(role => role.Id == "core.sessions"));
  /// <summary>
  /// Compares only the admitted reserved slice of the current graph, so changes to unrelated
  /// plugins do not invalidate admission.
  /// </summary>
  internal static void EnsureAdmitted(CoreUpgradeAdmissionPlan admitted, PluginGenerationRevision current)
  {
    if (!admitted.Revision.EquivalentTo(current.RestrictTo(admitted.Scope.Reserved)))
      throw new InvalidOperationException("The admitted generation graph changed before preparation.");
  }
  /// <summary>
  /// Falls back to the plugin id when the package is not in the list or its manifest has no name.
  /// </summary>
  internal static string Display(ImmutableArray<PluginDiscoveredCandidate> packages,
    CandidateKey candidate) => packages.FirstOrDefault(package => package.Key == candidate)?
    .Manifest.Name ?? candidate.PluginId;
}

/// <summary>
/// Owns the resources of a successful preparation until disposal. Disposal is shared by every
/// caller and waits for claimed execution and retirement first.
/// </summary>
internal sealed class PreparedCoreUpgrade(PluginTransitionReservations reservations,
  IDisposable reservation, PluginLifecycleCallbacks.Suspension? suspension,
  CoreServiceCalls.Fence serviceFence, PreparedCoreActivation requested,
  PreparedCoreActivation recovery, PreparedCoreActivation coldRecovery,
  PluginGenerationRevision revision, PluginTransitionScope scope,
  WorkStops workStops, Guid? workStop, CoreUpgradeLedger ledger) : IAsyncDisposable
{
  /// <summary>
  /// Guards the flags and completion sources below; every claim, finish and disposal step reads or
  /// changes them under this lock.
  /// </summary>
  private readonly object gate = new();
  /// <summary>
  /// finished decides whether the work stop ends as completed, and quarantined keeps the fence and
  /// suspension in place at disposal.
  /// </summary>
  private bool finished, quarantined; private Task? disposal;
  // Records which mutation boundary owns the prepared resources.
  private TaskCompletionSource? retirement, execution;
  internal PreparedCoreActivation Requested { get; } = requested;
  internal PreparedCoreActivation Recovery { get; } = recovery;
  internal PreparedCoreActivation ColdRecovery { get; } = coldRecovery;
  internal PluginGenerationRevision Revision { get; } = revision;
  internal PluginTransitionScope Scope { get; } = scope;
  internal bool ServiceCallsClosed => serviceFence.IsClosed;
  internal void Finished() { lock (gate) finished = true; }
  /// <summary>
  /// Has no effect once quarantined, so a quarantined upgrade never reopens service calls.
  /// </summary>
  internal void ReopenServiceCalls() { lock (gate) { if (!quarantined) serviceFence.Dispose(); } }
  internal void Quarantine()
  { lock (gate) { quarantined = true; reservations.QuarantineCore(Scope.Affected,
        Requested.Effective.Select(binding => binding.RoleId)); } }
  /// <summary>
  /// Execution can be claimed only once, and never after disposal has started or retirement was
  /// claimed.
  /// </summary>
  internal void ClaimExecution() { lock (gate) {
      if (disposal is not null || execution is not null || retirement is not null)
        throw new InvalidOperationException(
          "The prepared upgrade is disposing or executable ownership has already transferred.");
      execution = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); } }
  internal void FinishExecution() { lock (gate) execution?.TrySetResult(); }
  internal void ClaimRetirement() { lock (gate) {
      // Retirement may still be claimed during disposal while a claimed execution is unfinished.
      // Example: execution is claimed, DisposeAsync waits on it, retirement is claimed, and
      // disposal then waits for retirement too.
      if (((disposal is not null) && (execution?.Task.IsCompleted ?? true))
        || retirement is not null) throw new InvalidOperationException(
          "The prepared upgrade is disposing or retirement has already been claimed.");
      retirement = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); } }
  internal void FinishRetirement() { lock (gate) retirement?.TrySetResult(); }
  /// <summary>
  /// Repeated calls share one disposal task; only a faulted disposal is started again.
  /// </summary>
  public ValueTask DisposeAsync() { lock (gate) { if (disposal is null || disposal.IsFaulted) disposal = DisposeCoreAsync(); return new(disposal); } }

  /// <summary>
  /// Retirement is read only after execution completes, so a retirement claimed during execution is
  /// still awaited.
  /// </summary>
  async Task DisposeCoreAsync()
  {
    Task? execute;
    lock (gate) execute = execution?.Task;
    if (execute is not null) await execute.ConfigureAwait(false);
    Task? retire;
    lock (gate) retire = retirement?.Task;
    if (retire is not null) await retire.ConfigureAwait(false);
    Exception? cleanup = null;
    try
    {
      // All three plans are disposed concurrently. A failure is held so that the reservation,
      // fence, suspension and work stop are still released before it is rethrown.
      await Task.WhenAll(Requested.DisposeAsync().AsTask(), Recovery.DisposeAsync().AsTask(),
        ColdRecovery.DisposeAsync().AsTask()).ConfigureAwait(false);
    }
    catch (Exception error) { cleanup = error; }
    reservation.Dispose();
    bool wasFinished;
    lock (gate)
    {
      if (!quarantined) { serviceFence.Dispose(); suspension?.Dispose(); }
      wasFinished = finished;
    }
    if (workStop is { } request)
    {
      // The ledger gets LiftPause before the stop is ended and ResumeHaltedSessions after, even
      // when the fenced check skips ending it.
      ledger.SwitchStep(Requested.OperationId, CoreSwitchStep.LiftPause);
      // The stop is ended as completed only if Finished was called before disposal. It is ended
      // on the core.sessions that opened it: one retired here took its request along, and the
      // provider now serving never held it.
      if (!Revision.Generations.Any(state => state.Owner.Lifetime.IsFenced &&
        state.Owner.Manifest.Roles.Any(role => role.Id == "core.sessions")))
        await CoreUpgradePreparation.EndWorkStopQuietlyAsync(workStops, request,
          wasFinished).ConfigureAwait(false);
      ledger.SwitchStep(Requested.OperationId, CoreSwitchStep.ResumeHaltedSessions);
    }
    // Rethrows the plan disposal failure with its original stack trace, after all other resources
    // were released.
    if (cleanup is not null) ExceptionDispatchInfo.Capture(cleanup).Throw();
  }
}
