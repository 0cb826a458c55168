using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Desktop.Platform;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Keeps the live operating-system representation of enabled plugin shell
/// items: menu bar integration where the platform has one, otherwise a status
/// notifier. Invocation is remembered in immutable item identity and delegated
/// to the plugin; this class never retains a handler or calls one implicitly.
/// Changes from an arbitrary Core thread are marshalled to the Avalonia
/// dispatcher before native controls are touched.
/// </summary>
internal sealed class PluginShellPresenter : IAsyncDisposable
{
	private readonly PluginShellItems items;

	private readonly IAppMenu menu;

	private readonly WindowIcon icon;

	private IAsyncDisposable? subscription;

	private TrayIcon? tray;

	public PluginShellPresenter(
		PluginShellItems items,
		IAppMenu menu,
		WindowIcon icon)
	{
		this.items = items;
		this.menu = menu;
		this.icon = icon;
	}

	internal async Task StartAsync()
	{
		subscription = await items.SubscribeChangesAsync(_ =>
		{
			// Change callbacks may arrive on any thread; Show touches native controls and must run
			// on the UI thread.
			Dispatcher.UIThread.Post(Show);
			return ValueTask.CompletedTask;
		});

		// Draws the current items once, since the subscription only reports later changes.
		Show();
	}

	private void Show()
	{
		var snapshot = items.Items;
		menu.ShowPluginItems(snapshot, Choose);

		var status = snapshot
			.Where(item => item.Kind == ShellItemKind.Tray)
			.ToArray();

		if (status.Length == 0)
		{
			RemoveTray();
			return;
		}

		var native = new NativeMenu();

		foreach (var item in status)
		{
			var contribution = new NativeMenuItem(item.Item.Label);
			// Each handler captures its own item, so a click runs the entry it was built from.
			contribution.Click += (_, _) => Choose(item);
			native.Add(contribution);
		}

		if (tray is null)
		{
			tray = new TrayIcon
			{
				Icon = icon,
				ToolTipText = "Taldenix",
			};

			// Another part of the app may already have registered tray icons; reuse that
			// collection rather than replacing it.
			var icons =
				TrayIcon.GetIcons(Application.Current!) ??
				new TrayIcons();
			icons.Add(tray);

			TrayIcon.SetIcons(Application.Current!, icons);
		}

		// The tray icon is created once and kept; each change only swaps its menu.
		tray.Menu = native;
		tray.IsVisible = true;
	}

	private void Choose(ShellItemEntry item)
	{
		// Fire and forget: RunAsync catches and logs failures, so a menu click never throws into
		// the UI.
		_ = RunAsync(item);
	}

	private async Task RunAsync(ShellItemEntry item)
	{
		try
		{
			await items.InvokeAsync(item);
		}
		catch (Exception error) when (error is not OutOfMemoryException)
		{
			Log.Error(
				"The {Kind} item {LocalId} of plugin {PluginId} failed: {Shape}",
				item.Kind, item.Item.LocalId, item.PluginId,
				ExceptionLogText.Shape(error));
		}
	}

	private void RemoveTray()
	{
		var current = tray;
		if (current is null)
		{
			return;
		}

		// Cleared first, so a later Show creates a new tray instead of reusing a disposed one.
		tray = null;

		var icons = TrayIcon.GetIcons(Application.Current!);
		icons?.Remove(current);
		current.Dispose();
	}

	public async ValueTask DisposeAsync()
	{
		if (subscription is not null)
		{
			// Unsubscribed first so no further Show is posted after the tray is removed.
			await subscription.DisposeAsync();
		}

		await Dispatcher.UIThread.InvokeAsync(RemoveTray);
	}
}
