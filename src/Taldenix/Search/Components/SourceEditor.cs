/*
 * Provides a form for adding or editing one search source, filled from a snapshot's registration;
 * the folder and exclusion fields appear only for local sources. Every button action runs through
 * `PerformAsync`, which disables the inputs, clears the error text and turns expected exceptions
 * into a visible message. Saving sends a changed copy of the registration together with the
 * snapshot's revision. Cancelling a new source removes it from the store. After either succeeds,
 * `finished` is set and `completed` is awaited, and no further action runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Taldenix.Inference.UI.Settings.Avalonia;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;

namespace Taldenix.Search.Components;

public sealed class SourceEditor : UserControl
{
    private readonly SourceSnapshot source;
    private readonly bool isNew;
    private readonly SearchClient client;
    private readonly SearchLayer layer;
    private readonly Func<CancellationToken, Task<string?>> selectDirectory;
    private readonly Action<string> saved;
    private readonly Func<Task> completed;
    private readonly CancellationToken lifetime;
    private readonly TextBox name = new();
    private readonly TextBox path = new();
    private readonly TextBox directories = new();
    private readonly TextBox extensions = new();
    private readonly TextBlock error = SearchControls.Text(string.Empty, "search-error");
    /// <summary>
    /// Holds every control that `SetBusy` disables; a new field or button must be added here to be
    /// locked during operations.
    /// </summary>
    private readonly List<Control> inputs = [];
    private bool busy;
    /// <summary>
    /// `finished` stays true after a successful save or cancel, so later clicks do nothing.
    /// </summary>
    private bool finished;

    public SourceEditor(SourceSnapshot source, bool isNew, SearchClient client, SearchLayer layer,
        Func<CancellationToken, Task<string?>> selectDirectory, Action<string> saved, Func<Task> completed,
        CancellationToken lifetime)
    {
        this.source = source;
        this.isNew = isNew;
        this.client = client;
        this.layer = layer;
        this.selectDirectory = selectDirectory;
        this.saved = saved;
        this.completed = completed;
        this.lifetime = lifetime;
        var registration = source.Registration;
        name.Text = registration.Name;
        path.Text = registration.RootPath ?? string.Empty;
        // The lists are joined with '\n', the same format `Dirty` compares against, so an
        // untouched field never counts as an edit.
        directories.Text = string.Join('\n', registration.Exclusions.Directories);
        extensions.Text = string.Join('\n', registration.Exclusions.FileExtensions);
        directories.Classes.Add("search-lines");
        extensions.Classes.Add("search-lines");
        error.IsVisible = false;
        var content = new StackPanel { Children =
        {
            SearchControls.Text(isNew ? "Add source" : "Edit source", "search-heading"),
            SearchControls.Field("Name", name)
        } };
        content.Classes.Add("search-form");
        inputs.Add(name);
        // For other kinds the path and exclusion boxes are never shown and keep their initial
        // text, so they never make `Dirty` true.
        if (registration.Kind == RegisteredSourceKind.Local)
        {
            var browse = SearchControls.Button("Choose folder", "outline", BrowseAsync);
            content.Children.Add(SearchControls.Field("Folder", path));
            content.Children.Add(browse);
            content.Children.Add(SearchControls.Field("Excluded directories (one per line)", directories));
            content.Children.Add(SearchControls.Field("Excluded extensions (one per line)", extensions));
            inputs.AddRange([path, browse, directories, extensions]);
        }
        content.Children.Add(error);
        var cancel = SearchControls.Button("Cancel", "outline", CancelAsync);
        var save = SearchControls.Button("Save", "primary", SaveAsync);
        inputs.AddRange([cancel, save]);
        content.Children.Add(SearchControls.Actions(cancel, save));
        Content = content;
    }

    /// <summary>
    /// The comparison is on raw text, so whitespace-only or reordering changes also count as
    /// unsaved edits.
    /// </summary>
    public bool Dirty => name.Text != source.Registration.Name
        || path.Text != (source.Registration.RootPath ?? string.Empty)
        || directories.Text != string.Join('\n', source.Registration.Exclusions.Directories)
        || extensions.Text != string.Join('\n', source.Registration.Exclusions.FileExtensions);

    public async Task CancelAsync()
    {
        // This check comes before the confirmation dialog, so the dialog cannot open while an
        // operation runs.
        if (busy || finished) return;
        if (Dirty && !await layer.ConfirmAsync("Discard source edits?", "Your unsaved edits will be discarded.",
            "Discard"))
        {
            return;
        }
        await PerformAsync(async () =>
        {
            // Only a new source is removed, using the snapshot's id and revision with a fresh
            // request Guid. On error the editor stays open with `finished` still false.
            if (isNew &&
                await client.RemoveAsync(Guid.NewGuid(), new SourceRemoval(source.Registration.SourceId, source.Revision), lifetime)
                    is { Error: { } error })
            {
                Show(Message(error));
                return;
            }
            finished = true;
            await completed();
        });
    }

    /// <summary>
    /// Conflict errors get a fixed prompt to reload; any other kind shows the store's own message.
    /// </summary>
    internal static string Message(StorageError error) =>
        error.Kind == StorageErrorKind.Conflict
            ? "This source changed. Reload its current settings before saving."
            : error.Message;

    private Task BrowseAsync() => PerformAsync(async () =>
    {
        // A null result (no folder chosen) leaves the path unchanged.
        if (await selectDirectory(lifetime) is { } value) path.Text = value;
    });

    private Task SaveAsync() => PerformAsync(async () =>
    {
        var registration = source.Registration;
        var exclusions = new SourceExclusions(SearchControls.Lines(directories.Text), SearchControls.Lines(extensions.Text));
        // The `with` expression replaces only these members: the name is trimmed, `RootPath` is
        // null for non-local kinds, and `Draft` is cleared.
        SourceRegistration change = registration with
        {
            Name = (name.Text ?? string.Empty).Trim(),
            RootPath = registration.Kind == RegisteredSourceKind.Local ? path.Text : null,
            Exclusions = exclusions,
            Draft = false
        };
        // Holds the entries of the original lists that are missing from the edited ones, compared
        // ordinally. For example, original directories [bin, obj] edited to [obj] give [bin].
        var additions = new SourceExclusions(
            [.. registration.Exclusions.Directories.Except(exclusions.Directories, StringComparer.Ordinal)],
            [.. registration.Exclusions.FileExtensions.Except(exclusions.FileExtensions, StringComparer.Ordinal)]);
        // An error result, such as a revision conflict, shows its message and keeps the form open
        // for another try.
        if (await client.SaveAsync(new SourceChange(Guid.NewGuid(), change, source.Revision, additions), lifetime) is { Error: { } error })
        {
            Show(Message(error));
            return;
        }
        // `finished` is set before the callbacks, so the form stays inert even though
        // `SetBusy(false)` re-enables its inputs.
        finished = true;
        saved("Source saved");
        await completed();
    });

    private async Task PerformAsync(Func<Task> action)
    {
        if (busy || finished) return;
        SetBusy(true);
        Show(null);
        // Cancellation by `lifetime` is silent; other cancellations and I/O or invalid-operation
        // errors show a message. Any other exception propagates after `finally` re-enables the
        // inputs.
        try { await action(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (OperationCanceledException) { Show("The source operation did not complete."); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { Show(exception.Message); }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        foreach (var input in inputs) input.IsEnabled = !value;
    }

    private void Show(string? message)
    {
        // A null message hides the error block instead of showing empty text.
        error.Text = message;
        error.IsVisible = message is not null;
    }
}
