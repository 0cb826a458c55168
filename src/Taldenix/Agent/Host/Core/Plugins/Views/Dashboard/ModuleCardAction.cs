namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

/// <summary>What a click on a module card asks for.</summary>
public enum ModuleCardAction
{
    OpenDetail,
    OpenSettings,
    ToggleLight,
}
