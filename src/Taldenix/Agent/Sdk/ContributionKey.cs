namespace Taldenix.Agent.Sdk
{
    /// <summary>
    /// Collision-free runtime and diagnostic identity for a contribution whose
    /// LocalId is unique only within PluginId.
    /// </summary>
    public sealed record ContributionKey(string PluginId, string LocalId);
}
