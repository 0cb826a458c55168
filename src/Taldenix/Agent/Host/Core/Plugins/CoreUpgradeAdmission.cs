/*
 * Admits core-role upgrade requests one at a time through the plugin runtime, and only for a
 * caller generation that is still registered, in-process, healthy, not retiring and able to enter
 * its lifetime. A request key already in the ledger is resubmitted with its stored affected roles,
 * and no plan is returned. For a new key, installed packages are scanned and a transition scope is
 * built. Every role of each affected live generation is carried forward unless the request rebinds
 * it. That full mapping must pass policy, contract and exact-coverage checks before the ledger
 * admits it and a plan is returned.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Authenticated, serialized production entry to core-role upgrade.</summary>
public sealed class CoreUpgradeAdmission : IDisposable
{
  private readonly CoreUpgradeLedger Ledger;
  private readonly CoreRolePolicies Policies;
  private readonly CoreServiceContracts Contracts;
  private readonly PluginDiscovery Discovery;
  private readonly PluginGenerationRegistry Generations;
  private readonly PluginRuntimeOperations Runtime;
  /// <summary>
  /// A one-slot semaphore, so only one admission runs at a time; the slot is released in a finally
  /// block so a failed or cancelled admission never blocks later ones.
  /// </summary>
  private readonly SemaphoreSlim Submissions = new(1, 1);

  public CoreUpgradeAdmission(
    CoreUpgradeLedger ledger,
    CoreRolePolicies policies,
    CoreServiceContracts contracts,
    PluginDiscovery discovery,
    PluginGenerationRegistry generations,
    PluginRuntimeOperations runtime)
    => (Ledger, Policies, Contracts, Discovery, Generations, Runtime) =
        (ledger, policies, contracts, discovery, generations, runtime);

  internal Task<CoreUpgradeAdmissionResult> AdmitAsync(
    PluginHostedGeneration caller,
    Guid requestKey,
    ImmutableArray<CoreRoleCandidate> requested,
    CancellationToken cancellationToken = default)
    => Runtime.RunAsync(async token =>
    {
      // The wait uses the token supplied by the runtime, so a cancelled request can leave the
      // queue without ever entering.
      await Submissions.WaitAsync(token).ConfigureAwait(false);
      try { return await AdmitCoreAsync(caller, requestKey, requested, token).ConfigureAwait(false); }
      finally { Submissions.Release(); }
    }, cancellationToken);

  private async Task<CoreUpgradeAdmissionResult> AdmitCoreAsync(
    PluginHostedGeneration caller,
    Guid requestKey,
    ImmutableArray<CoreRoleCandidate> requested,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(caller);
    cancellationToken.ThrowIfCancellationRequested();
    Runtime.Stopping.ThrowIfCancellationRequested();

    // Cheap state checks run first, and TryEnter is attempted only if they all pass; the resulting
    // invocation is held until the using block ends.
    PluginHostedGeneration[] capture = Generations.Capture();
    if (!capture.Contains(caller) || caller.IsExtension || !caller.IsHealthy
        || caller.RetirementRequested || !caller.Lifetime.TryEnter(
          PluginInvocationKind.Callback, out PluginGenerationLifetime.Invocation invocation))
    {
      throw new InvalidOperationException("Core upgrades require an active in-process caller generation.");
    }

    using (invocation)
    using (CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(
      cancellationToken, Runtime.Stopping, caller.Lifetime.Lifetime))
    {
      CoreUpgradeLedger.RequireBindings(requested);
      var source = new CoreUpgradeSource(caller.Candidate, caller.Lifetime.GenerationId);
      // AffectedRoles starts as just the requested role ids; it is replaced below by the reused or
      // expanded set before the ledger sees it.
      CoreUpgradeRequest request = CoreUpgradeLedger.Freeze(new CoreUpgradeRequest(
        requestKey, source, requested,
        [.. requested.Select(binding => binding.RoleId)]));
      foreach (CoreRoleCandidate binding in request.Requested)
      {
        // The returned policy is discarded; the lookup is simply made for each requested role
        // before any ledger work.
        Policies.Get(binding.RoleId);
        CoreRolePolicies.RequireCandidate(binding.Candidate);
      }

      await Ledger.InitializeAsync(lifetime.Token).ConfigureAwait(false);
      // SingleOrDefault throws if two recorded operations share the key; a match reuses that
      // operation's AffectedRoles instead of recomputing them.
      CoreUpgradeOperation? existing = Ledger.Current.Operations.SingleOrDefault(operation =>
        operation.Request.RequestKey == requestKey);
      if (existing is not null)
      {
        return new CoreUpgradeAdmissionResult(
          await Ledger.AdmitAsync(request with
          {
            AffectedRoles = existing.Request.AffectedRoles
          }, lifetime.Token).ConfigureAwait(false),
          null);
      }

      PluginDiscoverySnapshot discovery = await Discovery.ScanAsync(lifetime.Token).ConfigureAwait(false);
      PluginDiscoveredCandidate[] installed =
        [.. discovery.Families.SelectMany(family => family.Candidates)];
      // Rejects a key that is missing, that is not a plugin, or whose discovery reported problems;
      // duplicates of one key make SingleOrDefault throw.
      PluginDiscoveredCandidate FindInstalled(CandidateKey candidate)
      {
        PluginDiscoveredCandidate? found = installed.SingleOrDefault(item => item.Key == candidate);
        if (found is null || found.Manifest.Kind != FeatureKind.Plugin || !found.Problems.IsEmpty)
        {
          throw new InvalidOperationException(
            "A requested or retained core provider is not a valid installed plugin package.");
        }
        return found;
      }
      PluginDiscoveredCandidate[] affectedCandidates =
        [.. request.Requested.Select(binding => binding.Candidate).Distinct()
          .Select(FindInstalled)];
      PluginGenerationRevision physical = Generations.CaptureRevision();
      PluginTransitionScope scope = PluginTransitionScope.ForCoreRoles(
        request.Requested.Select(binding => binding.RoleId),
        installed,
        affectedCandidates,
        physical.Generations);

      // Add throws if two affected generations declare the same role id. Request bindings then
      // overwrite entries by indexer. Example: live A provides "log" and "metrics", and the
      // request binds "log" to B, giving log→B and metrics→A.
      Dictionary<string, CandidateKey> mapping = new(StringComparer.Ordinal);
      foreach (PluginGenerationState state in physical.Generations.Where(state =>
        scope.Affected.Contains(state.Owner.Candidate.PluginId)))
      {
        if (!state.Healthy || state.RetirementRequested || state.Fenced)
          throw new InvalidOperationException("An affected generation is already unavailable or retiring.");
        foreach (PluginRoleDeclaration role in state.Owner.Manifest.Roles)
          mapping.Add(role.Id, state.Owner.Candidate);
      }
      foreach (CoreRoleCandidate binding in request.Requested)
        mapping[binding.RoleId] = binding.Candidate;

      // Ordinal ordering gives the same mapping and AffectedRoles order for the same inputs,
      // whatever order the dictionary enumerates in.
      ImmutableArray<CoreRoleCandidate> fullMapping = [.. mapping.OrderBy(
        pair => pair.Key, StringComparer.Ordinal)
        .Select(pair => new CoreRoleCandidate(pair.Key, pair.Value))];
      CoreUpgradeLedger.RequireBindings(fullMapping);
      foreach (CoreRoleCandidate binding in fullMapping)
        Policies.Get(binding.RoleId);
      // Retained providers such as A in the example are checked too, against installed packages,
      // service contracts and exact role coverage, not only the requested ones.
      foreach (CandidateKey candidate in fullMapping.Select(binding => binding.Candidate).Distinct())
      {
        PluginDiscoveredCandidate immutable = FindInstalled(candidate);
        Contracts.Validate(immutable.Manifest, candidate.SourceLocation);
        if (!CoreUpgradeLedger.CoversExactRoles(fullMapping, candidate, immutable.Manifest))
        {
          throw new InvalidOperationException(
            "The request must preserve every role supplied by each affected provider DLL.");
        }
      }
      // A last cancellation check, so nothing is written to the ledger once any linked source has
      // fired.
      lifetime.Token.ThrowIfCancellationRequested();

      request = request with { AffectedRoles = [.. fullMapping.Select(binding => binding.RoleId)] };
      return new CoreUpgradeAdmissionResult(
        await Ledger.AdmitAsync(request, lifetime.Token).ConfigureAwait(false),
        new CoreUpgradeAdmissionPlan(fullMapping, scope, physical.RestrictTo(scope.Reserved)));
    }
  }

  /// <summary>
  /// Disposes the semaphore only; the injected collaborators are left to their owner.
  /// </summary>
  public void Dispose() => Submissions.Dispose();
}

internal sealed record CoreUpgradeExecutionResult(
  bool Ready,
  CoreUpgradeOperation Operation,
  ImmutableArray<CoreUpgradeDiagnostic> Failures,
  CoreActivationStoreState StoreState)
{
  /// <summary>
  /// Defaults to an empty array, so a result built without setting Dependents never holds an
  /// uninitialized ImmutableArray.
  /// </summary>
  internal ImmutableArray<PluginActivationResult> Dependents { get; init; } = [];
}
