using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

public static class PluginTurnOn
{
    public static CandidateSelection? SelectionFor(PluginFamilySnapshot family)
    {
        ArgumentNullException.ThrowIfNull(family);
        // An explicit selection wins. Otherwise the bundled default is used, falling back to the
        // first installed candidate. With none of these the result is null.
        return family.Selection ?? (family.BundledDefault is null
            ? family.Candidates.FirstOrDefault(item => item.Installed)?.Candidate is { } available
                ? SelectionFor(family, available)
                : null
            : new CandidateSelection(CandidateSelectionMode.BundledDefault));
    }

    /// <summary>
    /// Build the selection for turning on the specified candidate — bundled
    /// when it is the family's bundled default, explicit otherwise. Does not
    /// consult the installed prefilter; the caller has already established
    /// that the candidate is on disk.
    /// </summary>
    public static CandidateSelection SelectionFor(
        PluginFamilySnapshot family, CandidateKey candidate)
    {
        ArgumentNullException.ThrowIfNull(family);
        // A candidate equal to the bundled default gives BundledDefault mode with no version or
        // location, so it follows the bundle instead of being pinned.
        return family.BundledDefault == candidate
            ? new CandidateSelection(CandidateSelectionMode.BundledDefault)
            : new CandidateSelection(
                CandidateSelectionMode.Explicit, candidate.Version, candidate.SourceLocation);
    }
}
