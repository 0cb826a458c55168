using Taldenix.Agent.Plugin;

namespace Taldenix.Goals;

/// <summary>
/// Whether a settled run took input from a plugin feature: an input whose source is
/// <see cref="RunInputSource.Peer"/> and whose feature id is the given one.
/// </summary>
internal static class GoalTurns
{
    /// <summary>
    /// Both conditions must hold; an input from another source with the same feature id does not
    /// count.
    /// </summary>
    internal static bool TookInput(SettledRun run, string featureId)
        => run.Inputs.Any(input => input.Source == RunInputSource.Peer && input.FeatureId == featureId);
}
