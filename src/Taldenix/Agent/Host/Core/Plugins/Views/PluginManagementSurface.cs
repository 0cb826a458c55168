using Avalonia.Controls;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>
/// The management window as one <see cref="AgentSurface"/>: the plugin's styles and the
/// management page built over the manager, the host paths and the shell.
/// </summary>
public sealed class PluginManagementSurface : AgentSurface
{
	public PluginManagementSurface(
		PluginManagementViews views,
		IPluginManager manager,
		PluginHostOptions paths,
		OverlayState overlays,
		IFilePicker picker,
		ShellContext shell
	)
	{
		// The styles are added before the page is built, so they are in place when it is first
		// laid out.
		Styles.Add(new PluginManagementStyles());
		// The surface takes the page's dependencies and passes them straight through; it keeps
		// none of them itself.
		Content = new PluginManagementPage(manager, paths, views, overlays, picker, shell);
	}
}
