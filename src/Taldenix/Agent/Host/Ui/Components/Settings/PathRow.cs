using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Storage;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>One path under the app's data folder. Reveal and Change are permanent, because reaching a
/// file an agent made is a normal thing to do, not a rare recovery operation.</summary>
public sealed class PathRow : Watching<PathRow.Shown>
{
    private readonly SettingDefinition definition;
    private readonly IPluginSettings store;
    private readonly PathKind kind;
    private readonly Func<CancellationToken, Task<string?>> resolve;
    private readonly bool measure;
    private readonly ShellContext shell;
    private readonly SettingLine line;
    private readonly TextBlock location = Forms.Text(string.Empty, "path");
    private readonly TextBlock sizeText = Forms.Text(string.Empty, "settings-note", "path-size");
    private readonly WrapPanel below;
    private readonly Button reveal;
    private readonly WrapPanel actions;
    private readonly Button change;
    private PluginSettingValues? values;
    private string? path;
    private string? measuredPath;
    private string? size;
    private string? problem;
    private CancellationToken lifetime;

    /// <summary>Creates the row.</summary>
    public PathRow(
        SettingDefinition definition,
        IPluginSettings store,
        PathKind kind,
        Func<CancellationToken, Task<string?>> resolve,
        bool measure,
        ShellContext shell)
    {
        this.definition = definition;
        this.store = store;
        this.kind = kind;
        this.resolve = resolve;
        this.measure = measure;
        this.shell = shell;

        Name = definition.Key;
        Classes.Add("setting-row");
        Classes.Add("path-row");
        AutomationProperties.SetName(this, definition.DisplayName);

        below = Forms.Row(location, sizeText);
        below.IsVisible = false;

        reveal = Forms.Button(shell.Get<IFolderReveal>().ActionLabel, "secondary",
            RevealAsync, ButtonSize.Small, enabled: true);
        change = Forms.Button(kind == PathKind.Folder ? "Move…" : "Change…", "secondary",
            ChangeAsync, ButtonSize.Small, enabled: true);
        actions = Forms.Row(reveal, change);

        // Reset clears a plain setting, but for a store-backed path it moves the data back to the
        // default, since clearing the key alone would leave the data where it is.
        line = new SettingLine(definition,
            () => DataStore is null
                ? SaveAsync(values => values.Clear(definition.Key))
                : MoveAsync(null),
            below);
        Content = line.View;
    }

    /// <summary>What to show while the folder is still the default, or has disappeared.</summary>
    public string? EmptyText { get; init; }

    /// <summary>The store behind the path, so the row can show a move as it happens.</summary>
    public DataStoreLocations? DataStore { get; init; }

    /// <summary>
    /// Only a row backed by a data store follows store changes, so progress and results of a move
    /// reach it; a plain path row only watches its own setting.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners
        => DataStore is null
            ? Array.Empty<UiChangeSubscription>()
            : new[] { new UiChangeSubscription(DataStore.SubscribeChangesAsync) };

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        lifetime = cancellationToken;
        Own(await store.SubscribeAsync(
            (change, _) =>
            {
                if (change.Key == definition.Key) Refresh();
                return ValueTask.CompletedTask;
            },
            cancellationToken));
    }

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var current = await store.GetAsync(SettingsContext.User, cancellationToken);
        values = current;

        // An unknown sound or database is normal, so a failure here is shown, never thrown into the
        // Settings tab that must keep working.
        string? resolveProblem = null;
        try
        {
            path = await resolve(cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException)
        {
            path = null;
            resolveProblem = exception.Message;
        }

        // Measure once per distinct path. A refresh with an unchanged path keeps the last size
        // instead of starting another walk of the folder.
        if (measure && path != measuredPath)
        {
            measuredPath = path;
            // A null path has nothing to measure, so the size line is hidden instead of waiting
            // for a result that never comes.
            size = path is null ? null : "Measuring…";
            // Not awaited, so a large folder cannot hold up the row. The result arrives later
            // through Refresh.
            if (path is not null) MeasureAsync(path); // reports back as a change
        }

        var stored = current.IsStored(definition.Key);
        // The empty text only stands in while the setting holds no value of its own. Once a path
        // is set, the resolved path or "Not set" shows, so a chosen location is never hidden
        // behind it.
        var location = string.IsNullOrWhiteSpace(current.Get<string>(definition.Key))
                       ? EmptyText ?? path ?? "Not set"
                       : path ?? "Not set";
        var state = DataStore?.State;
        if (state is not null)
        {
            // With no byte total yet, only the phase name shows, e.g. "Copying…". Once a total is
            // known, the counts follow, e.g. "Copying: 12 MB of 40 MB".
            static string? Percent(DataStoreMoveState state) => state.Phase is null
                ? null
                : state.BytesTotal > 0
                    ? $"{state.Phase}: {Sizes.Format(state.BytesCopied)} of {Sizes.Format(state.BytesTotal)}"
                    : state.Phase + "…";

            // The message names the current path as where the data still is, since a failed move
            // leaves it in place.
            string? Problem(DataStoreMoveState state) => state.Problem is null
                ? null
                : state.Problem + " The data stays in " + path + ".";

            return new Shown(
                location,
                path,
                Percent(state) ?? (measure ? size : null),
                problem ?? resolveProblem ?? Problem(state),
                stored,
                state.Phase is not null);
        }

        return new Shown(location, path, measure ? size : null, problem ?? resolveProblem, stored);
    }

    protected override void Render(Shown? previous, Shown current)
    {
        // Stays hidden until the first render, so an empty location and size never flash before
        // the first read.
        below.IsVisible = true;
        location.Text = current.Location;
        ToolTip.SetTip(location, current.Path);
        sizeText.Text = current.Size;
        sizeText.IsVisible = current.Size is not null;
        reveal.IsEnabled = current.Path is not null;
        // Change is off during a move, which is what keeps a second move from starting while one
        // runs.
        change.IsEnabled = !current.Moving;
        line.Control = actions;
        line.Show(current.Stored, current.Problem);
    }

    private async Task MeasureAsync(string folder)
    {
        string text;
        try
        {
            // A null result means the folder does not exist yet. It reads differently from a
            // failed measurement.
            text = await FolderSize.MeasureAsync(folder, lifetime) is { } bytes
                ? Sizes.Format(bytes)
                : "Not created yet";
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            text = "Size unknown";
        }

        // A slow measurement of a folder the user has already moved away from must not overwrite the
        // new location.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Compared on the UI thread, where ReadAsync also sets measuredPath, so the check and
            // the write cannot interleave with a newer read.
            if (measuredPath != folder) return;
            size = text;
            Refresh();
        });
    }

    private async Task RevealAsync()
    {
        if (path is null) return;
        try
        {
            // The problem is cleared only after a reveal succeeds, so an earlier message stays
            // until the user does something that works.
            await shell.Get<IFolderReveal>().RevealAsync(path, default);
            problem = null;
        }
        catch (FileNotFoundException)
        {
            problem = "This folder does not exist yet.";
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or PlatformNotSupportedException
            or IOException or System.ComponentModel.Win32Exception)
        {
            problem = exception.Message;
        }

        Refresh();
    }

    private async Task ChangeAsync()
    {
        var picker = shell.Get<IFilePicker>();
        var chosen = kind == PathKind.Folder
            ? await picker.PickFolderAsync(definition.DisplayName)
            : (await picker.PickFilesAsync(definition.DisplayName))?.FirstOrDefault();
        // A cancelled picker changes nothing.
        if (chosen is null) return;

        if (DataStore is null)
        {
            // A path with nothing to relocate behind it is just a setting; saving it is the change.
            await SaveAsync(values => values.Set(definition.Key, chosen));
        }
        else
        {
            // The store owns this path, so choosing the same place again is the user asking to put
            // the data back after a failed move. The control already refuses a move while another is
            // underway, so this never competes with one.
            await MoveAsync(chosen);
        }
    }

    private async Task MoveAsync(string? target)
    {
        // A null target, as sent by the reset action, moves the data back to its default folders.
        var result = await DataStore!.MoveAsync(target, lifetime);

        // The coordinator cannot raise a toast itself, which would pull the shell into the store.
        await shell.Get<NotificationRouter>().NotifyAsync(result.Moved
            ? new ToastNotification(
                "Data moved",
                "Taldenix's data is now in " + (DataStore.State.Location ?? "its default folders") + ".",
                ToastLevel.Success)
            : new ToastNotification(
                "Data not moved",
                result.Problem ?? "The move failed.",
                ToastLevel.Error));

        // Refreshes even after a failed move, so the phase and progress line clear and the problem
        // shows.
        Refresh();
    }

    private async Task SaveAsync(Action<PluginSettingValues> change)
    {
        // Nothing has been read yet, so there is no set of values to change and save.
        if (values is null) return;
        try
        {
            change(values);
            await store.SaveAsync(values);
            problem = null;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        {
            problem = exception.Message;
        }

        Refresh();
    }

    /// <summary>What the row is showing at one moment.</summary>
    public sealed record Shown(
        string Location,
        string? Path,
        string? Size,
        string? Problem,
        bool Stored,
        bool Moving = false);
}
