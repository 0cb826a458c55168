/*
 * Turns a saved plugin family's candidate selection into a concrete key and grades it into one
 * status. Resolve validates the plugin ID and the selection's shape; Assess combines its result
 * with the saved candidates' enabled flags, the discovered installation, and the host's core-only
 * and recovery state.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins
{
    internal sealed record PluginSelectionAssessment(
        CandidateKey? Selected,
        bool RequestedEnabled,
        PluginDiscoveredCandidate? Installed,
        PluginSelectionStatus Status);

    internal static class PluginSelectionResolver
    {
        internal static CandidateKey? Resolve(
            string pluginId,
            CandidateSelection? selection,
            CandidateKey? bundled)
        {
            if (!PluginIdSyntax.IsValid(pluginId))
                throw new ArgumentException(
                    "A non-reserved manifest plugin ID is required.",
                    nameof(pluginId));

            // A null return also comes from a bundled default when no bundled key was recorded;
            // Assess then reports Missing rather than NoSelection.
            if (selection is null) return null;

            // Mode and fields must agree: a bundled default carries neither version nor location,
            // an explicit choice carries both; e.g. Explicit with a version but no location
            // throws.
            CandidateKey? resolved = selection.Mode switch
            {
                CandidateSelectionMode.BundledDefault when
                    selection.Version is null && selection.SourceLocation is null => bundled,
                CandidateSelectionMode.Explicit when
                    selection.Version is not null && selection.SourceLocation is not null
                        => new CandidateKey(pluginId, selection.Version, selection.SourceLocation),
                _ => throw new ArgumentException("Invalid candidate selection.", nameof(selection))
            };

            // Keys from both paths are checked against pluginId, including a bundled key taken
            // from saved state.
            if (resolved is not null) CandidateKeySyntax.Require(resolved, pluginId);
            return resolved;
        }

        internal static PluginSelectionAssessment Assess(
            string pluginId,
            SavedPluginFamily? family,
            PluginDiscoveredFamily? discovered,
            bool coreOnly,
            bool recoveryAvailable)
        {
            // An invalid saved selection throws from Resolve instead of yielding a status.
            var selected = Resolve(
                pluginId,
                family?.Selection,
                family?.LastResolvedBundled);
            // True when any saved candidate is enabled, not only the selected one; a missing
            // family gives false.
            var enabled = family?.Candidates.Any(static candidate => candidate.Enabled) == true;
            // Example: a selected key found here, enabled, not core-only, recovery available, with
            // problems {minimum-host-sdk-incompatible, another} gives Incompatible; the same
            // candidate with only the other problem gives Invalid, and with none gives Ready.
            var installed = discovered?.Candidates.FirstOrDefault(
                candidate => candidate.Key == selected);
            // Checks run in order and the first match wins: selection, enabled, core-only,
            // recovery, installed, then problems. A selection that cannot be resolved or found
            // installed yields Missing; a host SDK problem outranks all others.
            return new PluginSelectionAssessment(
                selected,
                enabled,
                installed,
                selected is null
                    ? family?.Selection is null
                        ? PluginSelectionStatus.NoSelection
                        : PluginSelectionStatus.Missing
                    : !enabled
                        ? PluginSelectionStatus.Disabled
                        : coreOnly
                            ? PluginSelectionStatus.CoreOnly
                            : !recoveryAvailable
                                ? PluginSelectionStatus.RecoveryBlocked
                                : installed is null
                                    ? PluginSelectionStatus.Missing
                                    : installed.Problems.Any(static problem =>
                                        problem.Code == "minimum-host-sdk-incompatible")
                                        ? PluginSelectionStatus.Incompatible
                                        : !installed.Problems.IsEmpty
                                            ? PluginSelectionStatus.Invalid
                                            : PluginSelectionStatus.Ready
            );
        }
    }
}
