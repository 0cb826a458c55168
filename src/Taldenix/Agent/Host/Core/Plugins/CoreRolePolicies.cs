/*
 * Holds the host's selection policy for each core role, keyed ordinally by role id, and turns a
 * preference snapshot into the chosen candidates. The constructor checks every policy and then
 * resolves an empty snapshot, so bundled defaults that already conflict within one plugin family
 * fail construction. Resolve applies disabled and explicit choices over bundled defaults.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class CoreRolePolicies
{
    private readonly FrozenDictionary<string, CoreRolePolicy> policies;
    public CoreRolePolicies(CoreServiceContracts contracts, IEnumerable<CoreRolePolicy> policies)
    {
        ArgumentNullException.ThrowIfNull(policies);
        // Dictionary.Add throws on a repeated role id, so duplicate policies are rejected here.
        var values = new Dictionary<string, CoreRolePolicy>(StringComparer.Ordinal);
        foreach (var policy in policies)
        {
            ArgumentNullException.ThrowIfNull(policy);
            // Each role id goes through contracts.Get before it is accepted; the result is
            // discarded.
            contracts.Get(policy.RoleId);
            if (policy.Required && policy.BundledDefault is null)
                throw new ArgumentException("A required role needs a designated bundled default.", nameof(policies));
            if (policy.BundledDefault is { } candidate) RequireCandidate(candidate);
            values.Add(policy.RoleId, policy);
        }
        this.policies = values.ToFrozenDictionary(StringComparer.Ordinal);
        // Resolving with no preferences selects exactly the bundled defaults and runs the family
        // check on them.
        Resolve(new CoreRolePreferenceSnapshot(0, ImmutableArray<CoreRolePreference>.Empty));
    }

    internal CoreRolePolicy Get(string roleId) => policies.TryGetValue(roleId, out var value)
        ? value : throw new ArgumentException("The host has no selection policy for that role.", nameof(roleId));
    internal IEnumerable<CoreRolePolicy> All => policies.Values;
    internal CoreRolePolicy? Find(string roleId) => policies.GetValueOrDefault(roleId);
    internal bool IsRequired(string roleId) => Find(roleId)?.Required == true;
    /// <summary>
    /// All or nothing: null as soon as one role has no policy or no bundled default.
    /// MoveToImmutable needs the count to equal roles.Length, which holds because every completed
    /// pass adds one entry.
    /// </summary>
    internal ImmutableArray<CoreRoleCandidate>? Bundled(ImmutableArray<string> roles)
    {
        var builder = ImmutableArray.CreateBuilder<CoreRoleCandidate>(roles.Length);
        foreach (var roleId in roles)
        {
            var candidate = Find(roleId)?.BundledDefault;
            if (candidate is null) return null;
            builder.Add(new CoreRoleCandidate(roleId, candidate));
        }
        return builder.MoveToImmutable();
    }
    internal ImmutableArray<CoreRoleCandidate> Resolve(CoreRolePreferenceSnapshot snapshot)
    {
        // ToDictionary throws if the snapshot names a role twice.
        var choices = snapshot.Preferences.ToDictionary(choice => choice.RoleId, StringComparer.Ordinal);
        var result = ImmutableArray.CreateBuilder<CoreRoleCandidate>();
        // Ordinal order by role id keeps the result stable regardless of dictionary order.
        foreach (var policy in policies.Values.OrderBy(policy => policy.RoleId, StringComparer.Ordinal))
        {
            choices.TryGetValue(policy.RoleId, out var choice);
            if (choice?.Choice == CoreRoleChoice.Disabled)
            {
                if (policy.Required) throw new InvalidOperationException($"Required role '{policy.RoleId}' cannot be disabled.");
                continue;
            }
            // Any choice other than Explicit or Disabled falls back to the bundled default; a null
            // candidate leaves the role out.
            var candidate = choice?.Choice == CoreRoleChoice.Explicit ? choice.Candidate : policy.BundledDefault;
            if (candidate is not null) result.Add(new CoreRoleCandidate(policy.RoleId, candidate));
        }
        ImmutableArray<CoreRoleCandidate> selected = result.ToImmutable();
        // Roles sharing a PluginId must all pick an equal candidate: roles a and b with plugin p
        // at two versions throw.
        if (selected.GroupBy(binding => binding.Candidate.PluginId, StringComparer.Ordinal)
            .Any(family => family.Select(binding => binding.Candidate).Distinct().Count() != 1))
            throw new InvalidOperationException("A core provider family cannot select different versions or sources for its roles.");
        return selected;
    }
    internal static void RequireCandidate(CandidateKey candidate)
    {
        CandidateKeySyntax.Require(candidate, null);
        // The path must already be canonical: "/opt/x/../y" is fully qualified but GetFullPath
        // yields "/opt/y", so it fails.
        if (!Path.IsPathFullyQualified(candidate.SourceLocation)
            || Path.GetFullPath(candidate.SourceLocation) != candidate.SourceLocation)
            throw new ArgumentException("A core provider requires an absolute normalized source location.", nameof(candidate));
    }
}
