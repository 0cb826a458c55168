namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>The status chip of a plugin row.</summary>
public enum PluginChip
{
    Running,
    OnByDefault,
    Off,
    BuiltIn,
    Error,
    Problem,
}

/// <summary>Where an installed plugin version came from; Missing is a recorded version whose
/// files are gone.</summary>
public enum PluginVersionOrigin
{
    Bundled,
    UserInstalled,
    Missing,
}

/// <summary>How a plugin version can be removed: not at all, by deleting its installed source, or
/// by forgetting a version whose files are already gone.</summary>
public enum PluginVersionRemoval
{
    None,
    Source,
    Forget,
}
