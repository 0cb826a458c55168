/*
 * Keeps the shell's modal overlays in step with the shared overlay state. The host watches that
 * state, reads the open sheet and the palette flag into a Shown record, and on each render swaps
 * the modal for the new sheet. The command palette opens asynchronously: its entries are gathered
 * from sessions, the three plugin docks, projects, settings and themes before the sheet appears.
 * Closing any sheet writes back to the overlay state, so the next render sees the change.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Ui.Components.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class DialogHost : Watching<DialogHost.Shown>
{
	private ShellContext _ctx;

	private IModal? _modal;
	/// <summary>
	/// The sheet last rendered. It starts at the enum's default value and is compared against
	/// Overlays.Open, so a render with an unchanged sheet leaves the modal alone.
	/// </summary>
	private OverlaySheet _openSheet;
	private Sheet? _paletteSheet;
	/// <summary>
	/// Set while OpenPaletteAsync is still gathering items, so repeated renders in that window do
	/// not start a second open. It is cleared in the finally block.
	/// </summary>
	private bool _paletteOpening;

	public DialogHost(ShellContext shell)
	{
		_ctx = shell;
	}

	private OverlayState Overlays => _ctx.Overlays;

	private PluginDockHost Dock => _ctx.Get<PluginDockHost>("right-panel");

	private PluginDockHost BottomDock => _ctx.Get<PluginDockHost>("bottom-panel");

	private PluginDockHost LeftDock => _ctx.Get<PluginDockHost>("left-panel");

	protected override IEnumerable<UiChangeSubscription> Owners =>
		[new(Overlays.SubscribeChangesAsync)];

	public sealed record Shown(OverlaySheet Open, bool PaletteOpen);

	protected override Task InitializeAsync(CancellationToken cancellationToken)
	{
		return _ctx.Get<BottomDockLayout>()
			.InitializeAsync(cancellationToken);
	}

	protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
	{
		return Task.FromResult(new Shown(Overlays.Open, Overlays.PaletteOpen));
	}

	protected override void Render(Shown? previous, Shown current)
	{
		if (Overlays.Open != _openSheet)
		{
			var modals = _ctx.Get<ModalLayer>();

			// The old modal is closed before the new one is built. Switching from Settings
			// straight to SystemDashboard therefore tears down the settings view first.
			if (_modal is not null)
			{
				modals.Close(_modal);
			}

			_modal = null;
			_openSheet = Overlays.Open;

			// Shared dismiss callback that only resets the overlay to None. The render that
			// follows closes and drops _modal through the branch above.
			Task CloseAsync()
			{
				Overlays.Show(OverlaySheet.None);

				return Task.CompletedTask;
			}

			// Any other value, including None, leaves no modal shown.
			_modal = _openSheet switch
			{
				OverlaySheet.Settings =>
					SettingsView.Open(_ctx, CloseAsync),

				OverlaySheet.SystemDashboard =>
					new Sheet(
						modals,
						"System Dashboard",
						null,
						null,
						null,
						null,
						"sheet system-dashboard",
						"system-dashboard",
						null,
						DialogSize.Large)
					{
						Dismissed = CloseAsync,
					},

				_ => null,
			};

			if (_modal is not null)
			{
				modals.Show(_modal);
			}
		}

		// The palette is wanted but no sheet exists yet. The open task is discarded here because
		// OpenPaletteAsync reports its own errors.
		if (Overlays.PaletteOpen && _paletteSheet is null)
		{
			if (!_paletteOpening)
			{
				_ = OpenPaletteAsync();
			}
		}
		else if (!Overlays.PaletteOpen && _paletteSheet is not null)
		{
			// The palette was turned off while a sheet is still up. The field is cleared before
			// the sheet is answered and closed, so later renders see no palette sheet.
			var sheet = _paletteSheet;

			_paletteSheet = null;

			sheet.Answered();
			sheet.Close();
		}
	}

	private async Task OpenPaletteAsync()
	{
		_paletteOpening = true;

		try
		{
			// ConfigureAwait(true) resumes on the captured context, so the checks and field writes
			// below run where Render runs.
			var items = await PaletteItemsAsync(CancellationToken.None).ConfigureAwait(true);

			// The state may have changed during the await. If the palette was closed meanwhile, or
			// a sheet was already set, the gathered items are dropped.
			if (!Overlays.PaletteOpen
			    || _paletteSheet is not null)
			{
				return;
			}

			_paletteSheet =
				PaletteSheet.Open(_ctx.Get<ModalLayer>(), items, CloseAsync);

			// The field is cleared before the flag is flipped. The render triggered by
			// SetPalette(false) then finds no sheet and skips its close branch.
			Task CloseAsync()
			{
				_paletteSheet = null;

				Overlays.SetPalette(false);

				return Task.CompletedTask;
			}
		}
		catch (Exception exception)
		{
			// Failures while gathering items or opening the sheet are reported here instead of
			// being lost with the discarded task. The palette flag is left as it was.
			UiRegion.Report(this, exception);
		}
		finally
		{
			_paletteOpening = false;
		}
	}

	// Flattens the sessions, panels, projects and themes into one searchable
	// list. Each entry carries the handler for its own Enter.
	private async Task<IReadOnlyList<PaletteSheet.PaletteItem>> PaletteItemsAsync(
		CancellationToken cancellationToken)
	{
		var items = new List<PaletteSheet.PaletteItem>();

		var view = _ctx.Get<ISessionsView>();

		var commands = _ctx.Get<SessionCommands>();

		var bottomLayout = _ctx.Get<BottomDockLayout>();
		var leftLayout = _ctx.Get<LeftDockLayout>();

		var rosters = view.Navigation.Projects;

		foreach (var roster in rosters)
		{
			foreach (var captured in roster.Sessions)
			{
				items.Add(new(
					"Sessions",
					captured.Title,
					roster.Project.Name,
					() => commands.SelectAsync(captured.Id)));
			}
		}

		var opened = await Dock.GetSnapshotAsync(cancellationToken);

		var icons = await Dock.GetIconsAsync(cancellationToken);

		foreach (var icon in icons)
		{
			var target = icon.Target;

			// A shown right-dock panel gets Select and Hide entries only when it also appears in
			// the snapshot; a hidden one gets a Show entry.
			if (icon.IsShown)
			{
				var panel = opened.FirstOrDefault(item => item.Target == target);

				if (panel is not null)
				{
					var panelId = panel.Id;

					items.Add(new(
						"Panels",
						$"Select {icon.DisplayName}",
						icon.Target.PluginId,
						() => Dock.ActivateAsync(panelId)));

					items.Add(new(
						"Panels",
						$"Hide {icon.DisplayName}",
						icon.Target.PluginId,
						async () =>
						{
							await Dock.HideAsync(target);

							// After hiding, the right layout is told the target closed.
							_ctx.Get<RightDockLayout>().Closed(target);
						}));
				}
			}
			else
			{
				items.Add(new(
					"Panels",
					$"Show {icon.DisplayName}",
					icon.Target.PluginId,
					() => Dock.ShowAsync(target)));
			}
		}

		if (bottomLayout.Available)
		{
			items.Add(new(
				"Panels",
				"Toggle bottom panel",
				string.Empty,
				bottomLayout.ToggleAsync));
		}

		var catalog = await BottomDock.GetCatalogAsync(cancellationToken);

		// Catalog and snapshot are merged by target. For example, catalog A, B and shown B, C give
		// A, B, C, with C labelled by its panel title.
		var known = catalog.Select(entry => (entry.Target, entry.DisplayName)).ToList();

		var shown = await BottomDock.GetSnapshotAsync(cancellationToken);

		foreach (var panel in shown)
		{
			if (!known.Any(entry => entry.Target == panel.Target))
			{
				known.Add((panel.Target, panel.Title));
			}
		}

		foreach (var (target, displayName) in known)
		{
			items.Add(new(
				"Panels",
				$"Show {displayName}",
				target.PluginId,
				() => BottomDock.ShowAsync(target)));
		}

		var leftCatalog = await LeftDock.GetCatalogAsync(cancellationToken);

		var leftKnown = leftCatalog.Select(entry => (entry.Target, entry.DisplayName)).ToList();

		var leftShown = await LeftDock.GetSnapshotAsync(cancellationToken);

		foreach (var panel in leftShown)
		{
			if (!leftKnown.Any(entry => entry.Target == panel.Target))
			{
				leftKnown.Add((panel.Target, panel.Title));
			}
		}

		// The Projects entry appears only when the left dock knows at least one panel.
		if (leftKnown.Count > 0)
		{
			items.Add(new(
				"Panels",
				"Show Projects",
				string.Empty,
				leftLayout.SelectProjectsAsync));
		}

		foreach (var (target, displayName) in leftKnown)
		{
			items.Add(new(
				"Panels",
				$"Show {displayName}",
				target.PluginId,
				() => LeftDock.ShowAsync(target)));
		}

		// Each project entry starts a new session in that project and shows its working directory
		// as the subtitle.
		foreach (var roster in rosters.Select(roster => roster.Project))
		{
			items.Add(new(
				"Projects",
				roster.Name,
				roster.WorkingDirectory,
				() => commands.NewInProjectAsync(roster.Id)));
		}

		items.Add(new(
			"Application",
			"Model providers…",
			"Sign in to a provider",
			() =>
			{
				// Only the settings tab is selected here; no sheet is opened directly.
				_ctx.Overlays.SelectSettingsTab("models");

				return Task.CompletedTask;
			}));

		// Every theme the manager offers, the one in use marked as such. The
		// entries only exist when a provider for the themes service does.
		var publication = await _ctx.Publication.GetSnapshotAsync(cancellationToken);

		if (publication.CoreServiceProviders.ContainsKey("core.themes"))
		{
			var themes = _ctx.Get<IThemeManagement>();

			var current = await themes.GetThemeAsync(cancellationToken);

			var currentKey = current.Key;

			var entries = await themes.ListThemesAsync(cancellationToken);

			foreach (var captured in entries)
			{
				items.Add(new(
					"Themes",
					captured.DisplayName,
					captured.Key == currentKey
						? "in use"
						: string.Empty,
					() => UseThemeAsync(captured)));
			}
		}

		return items;
	}

	// A failure surfaces as its own toast; the palette is closed by the time
	// this runs.
	private async Task UseThemeAsync(ThemeCatalogEntry theme)
	{
		try
		{
			// Only CoreServiceUnavailableException is turned into a toast. Any other exception
			// propagates to whoever invoked the entry.
			await _ctx.Get<IThemeManagement>()
				.UseThemeAsync(theme.Key);
		}
		catch (CoreServiceUnavailableException)
		{
			await _ctx.Get<NotificationRouter>()
				.NotifyAsync(new ToastNotification(
					"Theme not applied",
					$"{theme.DisplayName} was not applied because Themes is unavailable. Try again shortly.",
					ToastLevel.Error));
		}
	}
}
