using Avalonia.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>The menu provider for shells with no application menu: only the window-lifecycle handlers are wired.</summary>
internal sealed class NoAppMenu : IAppMenu
{
	public void Install(Window window, IReadOnlyList<AppMenuSection> layout, AppMenuHandlers handlers)
	{
		ArgumentNullException.ThrowIfNull(window);
		ArgumentNullException.ThrowIfNull(layout);
		ArgumentNullException.ThrowIfNull(handlers);
		// Closing is cancelled only when the window refuses to close and PreventClose agrees;
		// otherwise it proceeds unchanged.
		window.Closing += (_, args) => { if (!handlers.CanCloseWindow()) args.Cancel = handlers.PreventClose(); };
	}

	/// <summary>
	/// Nothing is shown and choose is never called: there is no menu to hold the items.
	/// </summary>
	public void ShowPluginItems(IReadOnlyList<ShellItemEntry> items, Action<ShellItemEntry>? choose)
	{
	}
}
