namespace Taldenix.Agent.Host.Core.Plugins.Views;

using Avalonia.Styling;

public sealed partial class PluginManagementStyles : Styles
{
}
