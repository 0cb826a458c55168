namespace Taldenix.Agent.Host.Core.Plugins.Dashboard;

/// <summary>The light a module card shows: running, switched off, failed, running an earlier
/// version, busy swapping, or an alternate version offered beside the active one.</summary>
public enum ModuleLight
{
    Active,
    Off,
    Failed,
    Fallback,
    Busy,
    Alternate,
}

/// <summary>The dashboard column a module sits in.</summary>
public enum DashboardGroup
{
    Core,
    Feature,
    Extension,
    Plugin,
}
