/*
 * Copies a provider's checkpoint state into an ordinal-keyed immutable dictionary. It rejects any
 * key outside the supplied role set and any Undefined JSON value.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Validates and detaches core-role state entries.
/// </summary>
internal static class CoreRoleState
{
    internal static ImmutableDictionary<string, JsonElement> Freeze(
        ImmutableDictionary<string, JsonElement> state,
        IEnumerable<string> roles)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Membership is ordinal, so a key differing only in case from a role id is rejected.
        var membership = new HashSet<string>(roles, StringComparer.Ordinal);
        var builder = ImmutableDictionary.CreateBuilder<string, JsonElement>(StringComparer.Ordinal);
        foreach (var entry in state)
        {
            if (!membership.Contains(entry.Key)
                || entry.Value.ValueKind == JsonValueKind.Undefined)
            {
                throw new ArgumentException(
                    "Checkpoint entries must contain JSON for a role supplied by this provider.",
                    nameof(state));
            }

            // Clone detaches each element from its source JsonDocument, so the result stays usable
            // after that document is disposed.
            builder.Add(entry.Key, entry.Value.Clone());
        }

        return builder.ToImmutable();
    }
}
