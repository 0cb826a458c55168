/*
 * Ties plugin management view state to its JSON type metadata through the base constructor.
 */
namespace Taldenix.Agent.Host.Core.Plugins.Views;

public sealed class PluginManagementViews : ProviderViewState<PluginManagementViewState>
{
    public PluginManagementViews() : base(PluginManagementViewJson.Default.PluginManagementViewState)
    {
    }
}
