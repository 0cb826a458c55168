/*
 * Shows the optional text-generation drivers and the outcome of each engine's last load, both read
 * from the shared DriverStore. ReadAsync turns the store's current view into immutable Shown
 * records, formatting all the text up front. Render pushes one snapshot into fixed text blocks and
 * two keyed lists of child controls. Each driver variant gets a VariantRow, whose buttons call
 * back into the panel to install, cancel or remove through the store. Removal first asks for
 * confirmation in a modal dialog.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Drivers;

/// <summary>
/// Optional text-generation drivers, with the state of every engine's most
/// recent load underneath. Refusals are listed under the load that produced them.
/// </summary>
public sealed class DriverSettingsPanel : Watching<DriverSettingsPanel.Shown>
{
    /// <summary>
    /// NoCatalog and CatalogNote depend on whether the store has a catalog, so at most one of them
    /// is non-null in any snapshot.
    /// </summary>
    public sealed record Shown(
        string? NoCatalog,
        string? CatalogNote,
        string? NoAcceleratedDriver,
        ShownList<VariantShown> Variants,
        ShownList<LoadShown> Loads);

    /// <summary>
    /// Missing is null when the variant is supported; Failure is non-null only in the Failed state.
    /// In both cases an empty string still means the line is shown.
    /// </summary>
    public sealed record VariantShown(
        string DriverId, string Variant, string Description,
        string? Missing, string? Detected, DriverVariantState State, string? Failure,
        DriverInstallProgress? Progress, DriverInstallKey? InstalledKey);

    /// <summary>
    /// Line and Refusals are finished display text, so Fill only has to lay them out.
    /// </summary>
    public sealed record LoadShown(
        string ConnectionId, string Line, ShownList<string> Refusals);

    private readonly ShellContext shell;
    /// <summary>
    /// Maps a connection id to a display name; a null result makes the load line use the raw id.
    /// </summary>
    private readonly Func<string, string?> connectionName;
    /// <summary>
    /// Variant rows are matched across snapshots by the (DriverId, Variant) pair, not by list
    /// position.
    /// </summary>
    private readonly KeyedViews<(string DriverId, string Variant), VariantShown, VariantRow> rows;

    private readonly TextBlock noCatalog = Forms.Text(string.Empty, ["settings-empty"]);
    private readonly TextBlock catalogNote = Forms.Text(string.Empty, ["settings-note"]);
    private readonly TextBlock noAccelerated = Forms.Text(string.Empty, ["settings-note"]);
    private readonly StackPanel variants = Forms.Stack(4);
    private readonly TextBlock loadsTitle = Forms.Heading("Last engine loads");
    private readonly StackPanel loads = Forms.Stack(4);
    private readonly KeyedViews<string, LoadShown, StackPanel> loadRows;

    public DriverSettingsPanel(ShellContext shell, Func<string, string?> connectionName)
    {
        this.shell = shell;
        this.connectionName = connectionName;
        // Key selector, factory and updater: a new key builds a VariantRow, and an existing key
        // passes the new record to that row's Show.
        rows = new KeyedViews<(string, string), VariantShown, VariantRow>(
            row => (row.DriverId, row.Variant),
            row => new VariantRow(this, row),
            (control, row) => control.Show(row));
        // Load rows are keyed by connection id; Load builds a new panel and Fill refreshes an
        // existing one.
        loadRows = new KeyedViews<string, LoadShown, StackPanel>(
            load => load.ConnectionId, Load, Fill);

        loadsTitle.Classes.Add("driver-loads-title");
        // The order of this stack sets the on-screen order: empty message, catalog note,
        // accelerator note, variants, then the loads heading and its list.
        var stack = Forms.Stack(0, noCatalog, catalogNote, noAccelerated, variants, loadsTitle, loads);
        stack.Classes.Add("drivers");
        Content = stack;
    }

    /// <summary>
    /// The store is resolved from the shell on every access rather than cached in a field.
    /// </summary>
    private DriverStore Store => shell.Get<DriverStore>();

    /// <summary>
    /// Hands the store's change subscription to the base class.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners => [new(Store.SubscribeChangesAsync)];

    /// <summary>
    /// Builds the snapshot synchronously from Store.Current and wraps it in a completed task. Loads
    /// do not depend on the catalog, so they are listed even when NoCatalog is shown. For example,
    /// a report for connection "a" whose name lookup returns null, with one refusal, gives the line
    /// "a: no driver loaded" plus one "Skipped ... (code): message" entry.
    /// </summary>
    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var view = Store.Current;
        return Task.FromResult(new Shown(
            NoCatalog: view.Catalog is null
                ? view.CatalogProblem ?? "No inference module is active, so no drivers are listed."
                : null,
            CatalogNote: view.Catalog is null
                ? null
                : $"Optional drivers for TensorSharp {view.Catalog.TensorSharpBuild} on {view.Catalog.Rid}. Nothing downloads until you choose Install.",
            NoAcceleratedDriver: view.NoAcceleratedDriver,
            Variants: view.Catalog is null
                ? ShownList<VariantShown>.Empty
                : new ShownList<VariantShown>(view.Variants.Select(Variant)),
            Loads: new ShownList<LoadShown>(view.LoadReports.Select(report => new LoadShown(
                report.ConnectionId,
                $"{connectionName(report.ConnectionId) ?? report.ConnectionId}: " +
                    (report.Selected is { } loaded
                        ? $"loaded {loaded.Variant} {loaded.Version}"
                        : "no driver loaded"),
                new ShownList<string>(report.Refusals.Select(refusal =>
                    $"Skipped {refusal.Candidate.Variant} ({refusal.Code}): {refusal.Message}")))))));
    }

    /// <summary>
    /// Each optional text gets an empty string when hidden, so a hidden block keeps no stale text.
    /// </summary>
    protected override void Render(Shown previous, Shown current)
    {
        noCatalog.Text = current.NoCatalog ?? string.Empty;
        noCatalog.IsVisible = current.NoCatalog is not null;
        catalogNote.Text = current.CatalogNote ?? string.Empty;
        catalogNote.IsVisible = current.CatalogNote is not null;
        noAccelerated.Text = current.NoAcceleratedDriver ?? string.Empty;
        noAccelerated.IsVisible = current.NoAcceleratedDriver is not null;
        rows.Apply(variants.Children, current.Variants);
        // The heading is hidden when no engine has reported a load, leaving the list below it
        // empty.
        loadsTitle.IsVisible = current.Loads.Count > 0;
        loadRows.Apply(loads.Children, current.Loads);
    }

    /// <summary>
    /// Converts one store row into display form. An unsupported row with no Missing text becomes an
    /// empty string, so the missing line is still made visible.
    /// </summary>
    private static VariantShown Variant(DriverVariantRow row) => new(
        row.DriverId,
        row.Variant,
        Describe(row),
        row.Support.Supported ? null : row.Support.Missing ?? string.Empty,
        row.Support.Detected,
        row.State,
        row.State == DriverVariantState.Failed ? row.Failure ?? string.Empty : null,
        row.Progress,
        row.InstalledKey);

    /// <summary>
    /// Builds a new load entry; the same Fill that later refreshes it supplies its children.
    /// </summary>
    private static StackPanel Load(LoadShown load)
    {
        var stack = Forms.Stack(2);
        stack.Classes.Add("driver-load");
        Fill(stack, load);
        return stack;
    }

    /// <summary>
    /// Rebuilds the children from scratch, so the number of refusal lines always matches the latest
    /// record.
    /// </summary>
    private static void Fill(StackPanel stack, LoadShown load)
    {
        stack.Children.Clear();
        stack.Children.Add(Forms.Text(load.Line));
        foreach (var refusal in load.Refusals)
            stack.Children.Add(Forms.Text(refusal, ["settings-note"]));
    }

    /// <summary>
    /// The install task is discarded, so the button handler returns at once without awaiting the
    /// install.
    /// </summary>
    private void Install(VariantShown row) => _ = Store.InstallAsync(row.DriverId, row.Variant);

    /// <summary>
    /// Does nothing unless an installed key exists; only that key's version is removed, and only
    /// after the dialog returns true in Item1.
    /// </summary>
    private async Task RemoveAsync(VariantShown row)
    {
        if (row.InstalledKey is not { } key) return;
        var confirmed = await ConfirmDialog.AskAsync(
            shell.Get<ModalLayer>(),
            $"Remove the {row.Variant} driver?",
            $"Version {key.Version} is deleted once every engine that uses it has stopped. Engines fall back to the included driver.",
            null,
            "Remove",
            destructive: true);
        if (confirmed.Item1) await Store.RemoveAsync(key);
    }

    /// <summary>
    /// For an UpdateAvailable row with 1.0 installed, 1.1 listed and a known size, this gives
    /// "Version 1.0 installed, 1.1 available, &lt;size&gt; download", followed by the note on a new
    /// line if there is one.
    /// </summary>
    private static string Describe(DriverVariantRow row)
    {
        var versionText = row.State == DriverVariantState.UpdateAvailable && row.InstalledKey is { } installed
            ? $"Version {installed.Version} installed, {row.Version} available"
            : $"Version {row.Version}";
        var summary = row.Size is { } size ? $"{versionText}, {Sizes.Format(size)} download" : versionText;
        return row.Note is null ? summary : $"{summary}\n{row.Note}";
    }

    /// <summary>
    /// Rounds received/total to a whole percent, for example 512 of 2048 gives 25. A zero or
    /// negative total gives 0, which avoids dividing by zero.
    /// </summary>
    private static int Percent(DriverInstallProgress progress) =>
        progress.Total > 0
            ? (int)Math.Round(100.0 * progress.Received / progress.Total)
            : 0;

    /// <summary>
    /// Any phase other than the three named ones is reported as "Finishing".
    /// </summary>
    private static string PhaseText(DriverInstallProgress progress) => progress.Phase switch
    {
        DriverInstallPhase.Downloading =>
            $"Downloading {Sizes.Format(progress.Received)} of {Sizes.Format(progress.Total)}",
        DriverInstallPhase.Verifying => "Verifying",
        DriverInstallPhase.Extracting => "Checking and unpacking",
        _ => "Finishing"
    };

    /// <summary>
    /// One driver variant: its status and the actions that apply to it.
    /// The actions are rebuilt whenever the state changes.
    /// </summary>
    private sealed class VariantRow : Decorator
    {
        private readonly DriverSettingsPanel panel;

        /// <summary>
        /// The text column takes the remaining width and the action column sizes to its buttons,
        /// with 16 units between them.
        /// </summary>
        private readonly Grid line = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16
        };
        private readonly TextBlock heading = Forms.Heading(string.Empty);
        private readonly TextBlock description = Forms.Text(string.Empty, ["settings-note"]);
        private readonly TextBlock missing = Forms.Text(string.Empty, ["settings-note", "driver-missing"]);
        private readonly TextBlock detected = Forms.Text(string.Empty, ["settings-note"]);
        private readonly TextBlock failure = Forms.Text(string.Empty, ["error"]);
        private readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100 };
        private readonly TextBlock phase = Forms.Text(string.Empty, ["settings-note"]);
        private readonly WrapPanel actions = Forms.Row();
        /// <summary>
        /// Holds the latest record. The button lambdas read this field when clicked, so they act on
        /// current data rather than on the record the row was built with.
        /// </summary>
        private VariantShown shown;

        /// <summary>
        /// Actions must run here because Show compares against shown.State, which already equals
        /// row.State, so Show alone would never build the buttons.
        /// </summary>
        public VariantRow(DriverSettingsPanel panel, VariantShown row)
        {
            this.panel = panel;
            shown = row;
            bar.Classes.Add("driver-progress");
            actions.VerticalAlignment = VerticalAlignment.Center;
            line.Classes.Add("driver-variant");
            // Puts the actions in the Auto column to the right of the text stack.
            Grid.SetColumn(actions, 1);
            line.Children.Add(Forms.Stack(3, heading, description, detected, missing, failure, bar, phase));
            line.Children.Add(actions);
            Child = line;
            Actions(row.State);
            Show(row);
        }

        public void Show(VariantShown row)
        {
            // The old state is saved before shown is replaced, because it decides whether the
            // buttons are rebuilt.
            var previous = shown.State;
            shown = row;
            AutomationProperties.SetName(line, $"{row.DriverId} {row.Variant}");
            heading.Text = row.Variant;
            description.Text = row.Description;
            missing.Text = row.Missing ?? string.Empty;
            missing.IsVisible = row.Missing is not null;
            detected.Text = row.Detected ?? string.Empty;
            detected.IsVisible = row.Detected is not null;
            failure.Text = row.Failure ?? string.Empty;
            failure.IsVisible = row.Failure is not null;
            bar.IsVisible = row.Progress is not null;
            phase.IsVisible = row.Progress is not null;
            // The bar value and phase text change only while progress exists; once hidden they
            // keep their last values until the next install.
            if (row.Progress is { } progress)
            {
                bar.Value = Percent(progress);
                AutomationProperties.SetName(bar, $"Installing {row.Variant}");
                phase.Text = PhaseText(progress);
            }
            // Buttons are rebuilt only on a state change, so progress updates during Installing
            // leave the existing Cancel button in place.
            if (row.State != previous) Actions(row.State);
        }

        /// <summary>
        /// Clears the actions and adds the controls for one state; a state not matched below leaves
        /// the action column empty.
        /// </summary>
        private void Actions(DriverVariantState state)
        {
            actions.Children.Clear();
            switch (state)
            {
                case DriverVariantState.Bundled:
                    actions.Children.Add(new Badge("Included"));
                    break;
                case DriverVariantState.NotInstalled:
                case DriverVariantState.Failed:
                    // Install and "Try again" both start the same store install for this variant.
                    actions.Children.Add(Forms.Button(
                        state == DriverVariantState.Failed ? "Try again" : "Install",
                        "secondary", () => panel.Install(shown)));
                    break;
                case DriverVariantState.Installing:
                    actions.Children.Add(Forms.Button("Cancel", "ghost",
                        () => panel.Store.CancelInstall(shown.DriverId, shown.Variant)));
                    break;
                case DriverVariantState.Installed:
                    actions.Children.Add(new Badge("Installed"));
                    actions.Children.Add(Forms.Button("Remove", "ghost", () => panel.RemoveAsync(shown)));
                    break;
                // An update reuses Install, which installs the catalog's version of this variant.
                case DriverVariantState.UpdateAvailable:
                    actions.Children.Add(Forms.Button("Update", "secondary", () => panel.Install(shown)));
                    actions.Children.Add(Forms.Button("Remove", "ghost", () => panel.RemoveAsync(shown)));
                    break;
                // While removal is in progress only a badge is shown, so no action can be started.
                case DriverVariantState.Removing:
                    actions.Children.Add(new Badge("Removing"));
                    break;
            }
        }
    }
}
