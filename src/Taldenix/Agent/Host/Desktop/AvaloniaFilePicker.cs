using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// This application's file dialogs, behind the shells' picker contracts.
/// </summary>
/// <remarks>
/// <para>
/// The shells own no dialog UI of their own: both reach this one implementation, so the application
/// has exactly one place that turns a request to pick something into the platform's own panel.
/// </para>
/// <para>
/// The delegate is invoked per dialog rather than captured once, so each picker always reads the
/// main window current at the moment it opens.
/// </para>
/// </remarks>
internal sealed class AvaloniaFilePicker : IFilePicker, IFolderPicker
{
    private readonly Func<Window> window;
    private readonly INativeModals modals;

    public AvaloniaFilePicker(Func<Window> window, INativeModals modals)
    {
        this.window = window;
        this.modals = modals;
    }

    /// <inheritdoc/>
    public async Task<string?> PickFolderAsync(string title)
    {
        IReadOnlyList<IStorageFolder> folders =
            await WithinModalAsync(modals, "open folder panel", () => Storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false
            })).ConfigureAwait(true);

        // An empty result means the panel was cancelled; a folder with no local path also comes
        // back as null rather than as an error.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <inheritdoc/>
    public async Task<string?> PickSaveAsync(string title, string suggestedName)
    {
        IStorageFile? file =
            await WithinModalAsync(modals, "save panel", () => Storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedName
            })).ConfigureAwait(true);

        // Null both when the save panel is cancelled and when the chosen location has no local
        // path.
        return file?.TryGetLocalPath();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> PickFilesAsync(string title)
    {
        IReadOnlyList<IStorageFile> files =
            await WithinModalAsync(modals, "open files panel", () => Storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = true
            })).ConfigureAwait(true);

        // A file outside the local filesystem has no path the host can read from, which is the
        // only distinction this converter owns.
        return [.. files
            .Select(@file => @file.TryGetLocalPath())
            .OfType<string>()];
    }

    /// <inheritdoc/>
    public async Task<string?> PickPluginArchiveAsync()
    {
        IReadOnlyList<IStorageFile> files =
            await WithinModalAsync(modals, "plugin archive panel", () => Storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import plugin ZIP",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Plugin ZIP") { Patterns = new[] { "*.zip" } }
                }
            })).ConfigureAwait(true);

        // Only the first file is considered, since the panel allows a single selection; a
        // non-local file yields null just like a cancel.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Read on every call rather than stored, so each dialog opens against whichever window the
    /// delegate returns at that moment.
    /// </summary>
    private IStorageProvider Storage => window().StorageProvider;

    /// <summary>
    /// Runs a dialog while the application records it as the open sheet, so the stall it can cause
    /// is evidence instead of an unexplained gap.
    /// </summary>
    /// <remarks>
    /// The scope stays entered across the await, so any continuation running meanwhile is charged
    /// to the dialog - which is the truth: the application has nothing else to do until it closes.
    /// </remarks>
    internal static async Task<T> WithinModalAsync<T>(INativeModals modals, string dialog, Func<Task<T>> show)
    {
        using IDisposable? scope = modals.Enter(dialog);
        // Awaited here rather than returned, so the scope is disposed only after the dialog
        // completes, not when the task is created.
        return await show().ConfigureAwait(true);
    }
}
