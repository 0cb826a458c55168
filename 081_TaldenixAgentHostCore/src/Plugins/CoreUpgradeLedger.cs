using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The core-upgrade ledger: the role histories and upgrade operations of this host, and the rules
/// an operation's role mapping must keep. Only the snapshot and the mapping rules are written so
/// far; recording and advancing operations are not.
/// </summary>
public sealed class CoreUpgradeLedger
{
    private CoreUpgradeSnapshot current = new([], []);

    internal CoreUpgradeSnapshot Current => Volatile.Read(ref current);

    /// <summary>
    /// An effective mapping must name each affected role of the operation once, in ordinal role
    /// order, and (outside recovery) be the mapping the operation recorded.
    /// </summary>
    internal static ImmutableArray<CoreRoleCandidate> ValidateEffectiveMapping(CoreUpgradeOperation operation,
        ImmutableArray<CoreRoleCandidate> effective, bool recovered)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (effective.IsDefault
            || !effective.Select(binding => binding.RoleId).SequenceEqual(operation.AffectedRoles.Order(StringComparer.Ordinal), StringComparer.Ordinal)
            || !recovered && !operation.Effective.IsDefault && !effective.SequenceEqual(operation.Effective))
            throw new InvalidOperationException("The role mapping does not match the core upgrade operation.");
        return effective;
    }

    /// <summary>True when the candidate's manifest declares exactly the roles the mapping gives it.</summary>
    internal static bool CoversExactRoles(ImmutableArray<CoreRoleCandidate> effective, CandidateKey candidate, PluginManifest manifest)
        => effective.Where(binding => binding.Candidate == candidate).Select(binding => binding.RoleId).Order(StringComparer.Ordinal)
            .SequenceEqual(manifest.Roles.Select(role => role.Id).Order(StringComparer.Ordinal), StringComparer.Ordinal);
}
