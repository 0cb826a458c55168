/*
 * Produces display text for role ids. Display strips a leading "core." prefix, turns hyphens into
 * spaces and upper-cases the first character. List joins the names with commas and a final "and".
 */
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

public static class CoreRoleNames
{
    private const string Prefix = "core.";
    public static string Display(string roleId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        var raw = roleId.StartsWith(Prefix, StringComparison.Ordinal) ? roleId[Prefix.Length..] : roleId;
        var text = raw.Replace('-', ' ');
        // If nothing remains after the prefix, as with "core.", the original id is returned
        // unchanged.
        return text.Length == 0 ? roleId : char.ToUpperInvariant(text[0]) + text[1..];
    }
    public static string List(IReadOnlyList<string> roleIds)
    {
        ArgumentNullException.ThrowIfNull(roleIds);
        var names = roleIds.Select(Display).ToArray();
        // For example, ["core.a", "b", "c"] gives "A, B and C". A single name is returned alone,
        // and an empty list gives "".
        return names.Length > 1 ? string.Join(", ", names[..^1]) + " and " + names[^1] : string.Concat(names);
    }
}

/// <summary>One role's durable occupancy.</summary>
internal sealed record CoreRolePreference(
    string RoleId,
    CoreRoleChoice Choice,
    CandidateKey? Candidate = null);

/// <summary>Revisioned role preference table.</summary>
internal sealed record CoreRolePreferenceSnapshot(
    long Revision,
    System.Collections.Immutable.ImmutableArray<CoreRolePreference> Preferences);
