/*
 * Gates the plugin generations that may take part in one core activation or recovery operation
 * recorded in the upgrade ledger. The constructor requires that operation to belong to the
 * registry's run and to be in an activating, health-checking or recovering phase, and it fixes the
 * validated role-to-candidate mapping. Each later check re-reads the ledger through IsCurrent, so
 * the group stops admitting work once the operation changes phase family, run or affected roles.
 * Providers are checked with ValidateProvider while the group is open, then Seal fixes the full
 * owner set once, then MarkReady records owners. Close ends all of these.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class CoreInitializationGroup
{
    private readonly CoreUpgradeLedger ledger;
    private readonly object gate = new();
    private readonly HashSet<Guid> ready = new();
    private bool sealedMembership;
    private bool closed;

    internal CoreInitializationGroup(
        PluginGenerationRegistry registry,
        PluginPublicationState publication,
        CoreUpgradeLedger ledger,
        Guid operationId,
        ImmutableArray<CoreRoleCandidate> effective)
    {
        // Single throws if the operation id is missing from the ledger or appears more than once.
        var operation = ledger.Current.Operations.Single(
            item => item.OperationId == operationId);
        if (operation.RunId != registry.RunId ||
            operation.Phase is not (CoreUpgradePhase.Activating or
                CoreUpgradePhase.CheckingHealth or CoreUpgradePhase.Recovering))
        {
            throw new InvalidOperationException(
                "Core initialization requires the current activation or recovery operation.");
        }

        Registry = registry;
        Publication = publication;
        this.ledger = ledger;
        OperationId = operationId;
        // Fixed at construction; it decides which phases IsCurrent accepts from then on.
        Recovered = operation.Phase == CoreUpgradePhase.Recovering;
        Effective = CoreUpgradeLedger.ValidateEffectiveMapping(
            operation, effective, Recovered);
    }

    internal PluginGenerationRegistry Registry { get; }
    internal PluginPublicationState Publication { get; }
    internal Guid OperationId { get; }
    internal bool Recovered { get; }
    internal ImmutableArray<CoreRoleCandidate> Effective { get; }

    internal bool CanPrepare
    {
        get
        {
            lock (gate)
            {
                // Preparation is possible only before membership is sealed.
                return !closed && !sealedMembership && IsCurrent;
            }
        }
    }

    internal bool CanInitialize
    {
        get
        {
            lock (gate)
            {
                // Unlike CanPrepare, this stays true after sealing.
                return !closed && IsCurrent;
            }
        }
    }

    internal bool IsReady(Guid generationId)
    {
        lock (gate)
        {
            return ready.Contains(generationId);
        }
    }

    private bool IsCurrent
    {
        get
        {
            var operation = ledger.Current.Operations.Single(
                item => item.OperationId == OperationId);
            // Example: a group built during Activating stays current through CheckingHealth but
            // not Recovering, while a recovery group accepts only Recovering. Affected roles must
            // match Effective's role ids in the same order, compared ordinally.
            return operation.RunId == Registry.RunId &&
                (Recovered
                    ? operation.Phase == CoreUpgradePhase.Recovering
                    : operation.Phase is CoreUpgradePhase.Activating or
                        CoreUpgradePhase.CheckingHealth) &&
                operation.AffectedRoles.SequenceEqual(
                    Effective.Select(binding => binding.RoleId),
                    StringComparer.Ordinal);
        }
    }

    internal void ValidateProvider(PluginHostedGeneration owner)
    {
        // The owner must cover exactly its mapped roles and declare at least one role.
        if (!CanPrepare ||
            !CoreUpgradeLedger.CoversExactRoles(
                Effective, owner.Candidate, owner.Manifest) ||
            owner.Manifest.Roles.IsEmpty)
        {
            throw new InvalidOperationException(
                "The provider is not authorized by this open core initialization group.");
        }
    }

    internal void Seal(PluginHostedGeneration[] owners)
    {
        lock (gate)
        {
            // Every owner must point at this group. Their role bindings, sorted ordinally by role
            // id, must equal Effective element by element, so a missing, extra or duplicated role
            // fails.
            if (closed || sealedMembership || !IsCurrent ||
                owners.Any(owner => !ReferenceEquals(
                    owner.CoreInitialization, this)) ||
                !owners.SelectMany(owner => owner.Manifest.Roles.Select(
                    role => new CoreRoleCandidate(role.Id, owner.Candidate)))
                    .OrderBy(binding => binding.RoleId, StringComparer.Ordinal)
                    .SequenceEqual(Effective))
            {
                throw new InvalidOperationException(
                    "Core readiness requires this group's complete, current physical membership.");
            }
            // Sealing happens once; a second Seal throws.
            sealedMembership = true;
        }
    }

    internal void MarkReady(PluginHostedGeneration owner)
    {
        lock (gate)
        {
            if (closed || !sealedMembership || !IsCurrent ||
                !ReferenceEquals(owner.CoreInitialization, this))
            {
                throw new InvalidOperationException(
                    "The core initialization group no longer admits readiness.");
            }
            // The set makes repeated readiness for the same generation harmless.
            ready.Add(owner.Lifetime.GenerationId);
        }
    }

    internal void Close()
    {
        lock (gate)
        {
            // Nothing resets this flag, so a closed group cannot be reopened.
            closed = true;
        }
    }
}
