namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Maps host-fenced candidate metadata to the consumer SDK's non-empty plugin name.</summary>
public static class PluginFamilyName
{
    public static string Of(PluginFamilySnapshot family)
    {
        ArgumentNullException.ThrowIfNull(family);
        // First non-blank display name in candidate order wins; with none, the plugin id keeps the
        // result non-empty.
        return (from item in family.Candidates
                select item.DisplayName)
            .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text))
            ?? family.PluginId;
    }
}
