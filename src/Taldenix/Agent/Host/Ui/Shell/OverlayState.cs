using Serilog;
using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>Which overlay sheet is open, plus the palette flag; each change is
/// sent to subscribers.</summary>
public sealed class OverlayState : IChangeNotifier {
    private readonly ChangeSignal changes = new("OverlayState");
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);
    /// <summary>The open sheet.</summary>
    public OverlaySheet Open { get; private set; }
    /// <summary>Whether the command palette is open.</summary>
    public bool PaletteOpen { get; private set; }

    /// <summary>Opens a sheet, clearing any section, project and role selection;
    /// a no-op when it is already open with none of them set.</summary>
    public void Show(OverlaySheet sheet) {
        // Reopening the same sheet still counts as a change when any section, project or role is
        // set, because they are cleared.
        if (Open == sheet && SettingsTab is null && SettingsProject is null && PluginsRole is null) return;
        Log.Debug("OverlayState.Show changes {PreviousSheet} to {Sheet}", Open, sheet);
        Open = sheet;
        SettingsTab = null;
        SettingsProject = null;
        PluginsRole = null;
        changes.Send();
    }

    /// <summary>Which Settings section is open, set with the sheet; null when
    /// no section is selected.</summary>
    public string? SettingsTab { get; private set; }

    /// <summary>The project a project-scoped plugin form answers for, set with
    /// the sheet; null when no project-scoped form is open.</summary>
    public Guid? SettingsProject { get; private set; }

    /// <summary>The agent role a per-role plugin section opens, set with the
    /// sheet; null when no per-role form is open.</summary>
    public string? PluginsRole { get; private set; }

    /// <summary>Scrolls settings to the given role's plugin section, opening
    /// settings if needed; a no-op when already open there.</summary>
    public void ShowPlugins(string roleId) {
        // Also opens Settings from any other sheet; SettingsProject is kept so a project-scoped
        // form keeps its project.
        if (Open == OverlaySheet.Settings && SettingsTab == "plugins" && PluginsRole == roleId) return;
        Log.Debug("OverlayState.ShowPlugins changes {PreviousSheet} to the Plugins section for role {RoleId}", Open, roleId);
        Open = OverlaySheet.Settings;
        SettingsTab = "plugins";
        PluginsRole = roleId;
        changes.Send();
    }

    /// <summary>Selects a section of settings (a declared settings-tab target id),
    /// opening settings if needed; a no-op when already open there.</summary>
    public void SelectSettingsTab(string tab) {
        ArgumentException.ThrowIfNullOrWhiteSpace(tab);
        // A tab selected while a role is set is not a no-op, since the role must be cleared.
        if (Open == OverlaySheet.Settings && SettingsTab == tab && PluginsRole is null) return;
        Log.Debug("OverlayState.SelectSettingsTab changes {PreviousSheet} to the Settings section {Tab}", Open, tab);
        Open = OverlaySheet.Settings;
        SettingsTab = tab;
        PluginsRole = null;
        changes.Send();
    }

    /// <summary>Selects (or clears) the project a project-scoped plugin form
    /// answers for. Callable whether or not settings is open — the project is
    /// remembered for the next time it opens. A no-op when nothing changes.</summary>
    public void SelectSettingsProject(Guid? project) {
        // Deliberately leaves Open untouched, so the project survives until the next Show clears
        // it.
        if (SettingsProject == project) return;
        Log.Debug("OverlayState.SelectSettingsProject changes {PreviousProject} to {Project}",
            SettingsProject, project);
        SettingsProject = project;
        changes.Send();
    }

    /// <summary>Sets the command-palette flag.</summary>
    public void SetPalette(bool open) {
        if (PaletteOpen == open) return;
        PaletteOpen = open;
        changes.Send();
    }
}
