using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Pure enabled-plugin role-derivation math.
/// </summary>
/// <remarks>
/// Derived from current manifests and enabled state; never persisted, so
/// uninstall/update frees the role automatically. Distinct ids claiming the same
/// role: lowest id keeps it (ordinal), later candidates are refused - never
/// linked over. Same id re-enable is allowed.
/// </remarks>
public static class PluginRoles
{
    /// <param name="refused">Refused (candidate, holder) pairs, in candidate id order.</param>
    public static ImmutableDictionary<string, string> Holders(
        IEnumerable<PluginManifest> enabled,
        out ImmutableArray<(PluginManifest Candidate, PluginManifest Holder)> refused)
    {
        // Candidates compete lowest-id-first; storage is role -> holder so a
        // later candidate of the same role is refused.
        var storage = new Dictionary<string, PluginManifest>(StringComparer.Ordinal);
        var losses = new List<(PluginManifest, PluginManifest)>();
        // Ordinal order makes the winner deterministic: for ids "a.x" and "b.y" claiming one role,
        // "a.x" holds it and "b.y" is refused.
        foreach (var manifest in enabled.OrderBy(
                     manifest => manifest.Id, StringComparer.Ordinal))
        {
            var role = manifest.PluginRole;
            if (role is null)
                continue;
            if (storage.TryAdd(role, manifest))
                continue;
            // A duplicate manifest with the same id is not counted as a conflict, which is why
            // re-enabling the same plugin is allowed.
            if (storage[role].Id != manifest.Id)
                losses.Add((manifest, storage[role]));
        }
        refused = [.. losses];
        return storage.ToImmutableDictionary(
            pair => pair.Key, pair => pair.Value.Id, StringComparer.Ordinal);
    }

    /// <summary>Another enabled holder of the candidate's role; the lowest id wins.</summary>
    public static PluginManifest? HolderFor(
        PluginManifest candidate,
        IEnumerable<PluginManifest> enabled)
    {
        var role = candidate.PluginRole;
        if (role is null)
            return null;
        return enabled
            .Where(manifest =>
                manifest.Id != candidate.Id && manifest.PluginRole == role)
            .OrderBy(manifest => manifest.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// A role is 1 to 64 characters and starts with a lowercase letter. It is made of non-empty
    /// dot-separated parts of lowercase letters, digits or '-', and the "core." prefix is rejected.
    /// For example, "media.player-2" passes, while "media..x" fails.
    /// </summary>
    public static bool IsValid(string? role) => role is not null
        && role.Length is > 0 and <= 64
        && role[0] is >= 'a' and <= 'z'
        && !role.StartsWith("core.", StringComparison.Ordinal)
        && role.Split('.').All(part => part.Length > 0
            && part.All(character => character is
                (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'));
}
