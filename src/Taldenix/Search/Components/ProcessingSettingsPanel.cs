/*
 * Shows the OCR language list and the status of three processing engines (text recognition, media
 * decoding, embedding), and lets the user install, remove or cancel engines and add or remove
 * languages. The constructor builds a fixed layout, renders an empty state, starts a watch loop
 * and runs one refresh. Each change notification reloads the configuration and engine list through
 * RefreshAsync, which then rebuilds the sections through Render. Commands set the shared busy
 * flag, clear the error, re-render so controls are disabled, await the client, then refresh.
 * Disposal cancels the shared lifetime token and waits for the watch loop.
 */
using System.Globalization;
using System.IO;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Inference.UI.Settings.Avalonia;

namespace Taldenix.Search.Components;

public sealed class ProcessingSettingsPanel : UserControl, IAsyncDisposable
{
    private readonly SearchClient client;
    private readonly Func<string, Task> revealFolder;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Button add;
    private readonly WrapPanel chips = new();
    private readonly StackPanel textRecognition = new() { Spacing = 8 };
    private readonly StackPanel mediaDecoding = new() { Spacing = 8 };
    private readonly StackPanel embedding = new() { Spacing = 8 };
    private readonly TextBlock error = SearchControls.Text(string.Empty, "search-error");
    /// <summary>
    /// The watch loop's task; disposal awaits it so the token source is disposed only after the
    /// loop has stopped.
    /// </summary>
    private readonly Task watching;
    /// <summary>
    /// Caches the first disposal task so that repeated DisposeAsync calls share one cancellation.
    /// </summary>
    private Task? disposing;
    /// <summary>
    /// Stays null until the first successful read; while it is null, Add is disabled and saves
    /// return early.
    /// </summary>
    private ProcessingConfiguration? configuration;
    private IReadOnlyList<ProcessingEngineStatus> engines = Array.Empty<ProcessingEngineStatus>();
    /// <summary>
    /// Set while a save or engine command is awaited; a second command started meanwhile returns
    /// without doing anything.
    /// </summary>
    private bool busy;

    public ProcessingSettingsPanel(SearchClient client, Func<string, Task> revealFolder)
    {
        this.client = client;
        this.revealFolder = revealFolder;
        Styles.Add(new SearchStyles());
        Styles.Add(new InferenceSettingsStyles());
        add = SearchControls.Button("Add language", "outline", ChooseAsync);
        add.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        error.IsVisible = false;
        var language = new DockPanel();
        DockPanel.SetDock(add, Dock.Right);
        language.Children.Add(add);
        language.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children = { new TextBlock { Text = "Languages" }, chips }
        });
        Content = new StackPanel
        {
            Children =
            {
                SearchControls.Text("Images, scans and video", "search-heading"),
                Group(new StackPanel { Spacing = 8, Children = { textRecognition, language } }),
                Group(mediaDecoding),
                SearchControls.Text("Embedding model", "search-heading"),
                Group(embedding),
                error
            }
        };
        // Rendering before any data arrives shows the three captions and leaves Add disabled.
        Render();
        watching = WatchAsync();
        // The task is discarded; its failures surface only through the error text.
        _ = RefreshAsync();
    }

    public ValueTask DisposeAsync() => new(disposing ??= DisposeCoreAsync());

    private async Task DisposeCoreAsync()
    {
        // Cancel first, then wait for the loop, then dispose, so the loop never touches a disposed
        // token source.
        await lifetime.CancelAsync();
        await watching;
        lifetime.Dispose();
    }

    private static Border Group(Control content) => new() { Child = content, Classes = { "search-group" } };

    private async Task WatchAsync()
    {
        try
        {
            // Each refresh is awaited before the next notification is taken, so refreshes started
            // by this loop never overlap.
            await foreach (var _ in client.WatchChangesAsync(lifetime.Token)) await RefreshAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { Show(exception.Message); }
    }

    private async Task RefreshAsync()
    {
        try
        {
            var read = await client.ReadAsync(lifetime.Token);
            if (read.Error is not null) Show(read.Error.Message);
            else if (configuration is null || read.Value.Revision >= configuration.Revision) configuration = read.Value;
            var engineState = await client.ListEnginesAsync(lifetime.Token);
            // On an engine-list error the previous engine list is kept and rendered again with the
            // message.
            if (engineState.Error is not null) Show(engineState.Error.Message);
            else engines = engineState.Value ?? Array.Empty<ProcessingEngineStatus>();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { Show(exception.Message); }
        // Runs after reported errors as well, so the message appears beside the last known state;
        // a lifetime cancellation returns before this point.
        Render();
    }

    /// <summary>
    /// Adding or removing languages requires an installed text-recognition engine.
    /// </summary>
    private bool TextRecognitionInstalled => engines.Any(engine => engine.Kind == ProcessingEngineKind.TextRecognition && engine.State == ProcessingEngineState.Installed);

    private void Render()
    {
        add.IsEnabled = configuration is not null && !busy && TextRecognitionInstalled;
        chips.Children.Clear();
        foreach (var language in configuration?.OcrLanguages ?? Array.Empty<string>()) chips.Children.Add(Chip(language));
        RenderEngine(textRecognition, ProcessingEngineKind.TextRecognition, "Text recognition");
        RenderEngine(mediaDecoding, ProcessingEngineKind.Media, "Media decoding");
        RenderEngine(embedding, ProcessingEngineKind.Embedding, "Embedding model");
    }

    private void RenderEngine(StackPanel part, ProcessingEngineKind kind, string caption)
    {
        part.Children.Clear();
        part.Children.Add(new TextBlock { Text = caption });
        // Only the first engine of each kind is shown; with none, the section holds just its
        // caption.
        var engine = engines.FirstOrDefault(engine => engine.Kind == kind);
        if (engine is null) return;
        if (engine.State == ProcessingEngineState.Unsupported)
        {
            part.Children.Add(SearchControls.Text($"{caption} is not available for this computer.", "search-note"));
            return;
        }

        // Engine states are mapped to setup states by enum name. The embedding card gets no
        // actions, so only the other two kinds offer download or remove buttons.
        var embeddingModel = kind == ProcessingEngineKind.Embedding;
        var status = new Taldenix.Inference.Common.Setup.SetupInstallStatus(
            Enum.Parse<Taldenix.Inference.Common.Setup.SetupInstallState>(engine.State.ToString()), engine.Name, engine.Location,
            engine.FileCount, engine.Size, engine.License, engine.MissingFile, null,
            embeddingModel ? Array.Empty<Taldenix.Inference.Common.Setup.SetupActionDescriptor>() :
                Taldenix.Inference.Common.Setup.SetupInstallActions.For(Enum.Parse<Taldenix.Inference.Common.Setup.SetupInstallState>(engine.State.ToString()),
                    engine.Size, true, null));

        // The card is disabled while a command is running or while this engine reports progress.
        part.Children.Add(new SetupInstallStatusCard(status, caption, busy || engine.Progress is not null,
            action => RunAsync(kind, action), RevealAsync));

        var location = engine.ModelLocation;
        if (location is not null) part.Children.Add(SearchControls.Text($"Language models installed in {location}", "search-note"));

        var progress = engine.Progress;
        if (progress is not null)
        {
            // For example, stage "Downloading", item "model.bin", completed 3 and total 10 give
            // "Downloading: model.bin (3 / 10)"; a null or zero total drops the count.
            part.Children.Add(SearchControls.Text(progress.Stage + ": " + progress.Item +
                (progress.Total is > 0 ? $" ({progress.Completed} / {progress.Total})" : string.Empty), "inference-settings-progress"));
            // Routed through CallAsync, so Cancel is ignored while another command is busy.
            part.Children.Add(SearchControls.Button("Cancel", "outline", () => CallAsync(() => client.CancelEngineInstallAsync(kind, lifetime.Token))));
        }

        var failure = engine.Failure;
        if (failure is not null)
            part.Children.Add(SearchControls.Text(embeddingModel ? "Meaning search is unavailable. " + failure : caption + " could not be downloaded. " + failure, "search-error"));
    }

    /// <summary>
    /// Card actions with any id other than these two do nothing.
    /// </summary>
    private Task RunAsync(ProcessingEngineKind kind, Taldenix.Inference.Common.Setup.SetupActionDescriptor action) => action.Id switch
    {
        "download" => CallAsync(() => client.InstallEngineAsync(kind, lifetime.Token)),
        "remove" => CallAsync(() => client.RemoveEngineAsync(kind, lifetime.Token)),
        _ => Task.CompletedTask
    };

    private async Task CallAsync(Func<Task<StorageReply<ProcessingEngineStatus>>> call)
    {
        if (busy) return;
        busy = true;
        Show(null);
        Render();
        try
        {
            var reply = await call();
            if (reply.Error is not null) Show(reply.Error.Message);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException) { Show(exception.Message); }
        finally { busy = false; }
        // The refresh runs after failures too, so the UI reflects the server's current state.
        await RefreshAsync();
    }

    private async Task RevealAsync(string folder)
    {
        Show(null);
        // Errors from opening the folder are shown instead of propagating into the card.
        try { await revealFolder(folder); }
        catch (Exception exception) when (exception is PlatformNotSupportedException or FileNotFoundException or IOException or
            InvalidOperationException or UnauthorizedAccessException) { Show(exception.Message); }
    }

    private static string LanguageName(string tag)
    {
        // Unrecognised tags fall back to the raw tag; display names follow the current UI culture.
        try { return CultureInfo.GetCultureInfo(tag).DisplayName; }
        catch (CultureNotFoundException) { return tag; }
    }

    private Border Chip(string tag)
    {
        var name = LanguageName(tag);
        // Each chip removes only its own tag, with no additions.
        var remove = SearchControls.Button("×", "search-chip-remove", () => SaveAsync(Array.Empty<string>(), new[] { tag }));
        remove.IsEnabled = !busy && TextRecognitionInstalled;
        // The button shows only "×", so screen readers get a name that includes the language.
        AutomationProperties.SetName(remove, "Remove " + name);
        return new Border { Child = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4,
            Children = { new TextBlock { Text = name }, remove }
        }, Classes = { "search-chip" } };
    }

    private async Task ChooseAsync()
    {
        // Works on a snapshot, so a refresh during the language request does not change the set
        // being filtered.
        var current = configuration;
        if (current is null) return;
        Show(null);
        IReadOnlyList<string> installed;
        try
        {
            var read = await client.ListLanguagesAsync(lifetime.Token);
            if (read.Error is not null) { Show(read.Error.Message); return; }
            installed = read.Value ?? Array.Empty<string>();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
        { Show(exception.Message); return; }
        var items = new List<MenuItem>();
        // Drops languages that are already selected, using exact ordinal comparison, and sorts the
        // rest by display name.
        foreach (var tag in installed.Except(current.OcrLanguages, StringComparer.Ordinal).OrderBy(LanguageName, StringComparer.CurrentCulture))
        {
            var item = new MenuItem { Header = LanguageName(tag) };
            // The save task is discarded; its errors are reported through Show.
            item.Click += (_, _) => SaveAsync(new[] { tag }, Array.Empty<string>());
            items.Add(item);
        }
        // With nothing left to add, a disabled placeholder item keeps the menu from being empty.
        if (items.Count == 0) items.Add(new MenuItem { Header = "No other languages are installed", IsEnabled = false });
        var flyout = new MenuFlyout { ItemsSource = items, Placement = PlacementMode.BottomEdgeAlignedRight };
        // The flyout is attached again on each click, so it always lists the latest choices.
        Avalonia.Controls.Primitives.FlyoutBase.SetAttachedFlyout(add, flyout);
        Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(add);
    }

    private async Task SaveAsync(string[] additions, string[] removals)
    {
        if (busy || configuration is not { } current) return;
        busy = true;
        Show(null);
        Render();
        try
        {
            // Each change has a fresh id and carries the revision it was based on, taken from the
            // snapshot.
            var result = await client.SaveAsync(new ProcessingChange(Guid.NewGuid(), current.Revision, additions, removals), lifetime.Token);
            if (result.Error is not null) Show(result.Error.Message);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
        { Show(exception.Message); }
        finally
        {
            busy = false;
        }
        // The refresh brings in the saved configuration and its new revision.
        await RefreshAsync();
    }

    /// <summary>
    /// Null hides the error line; any other string, even an empty one, makes it visible.
    /// </summary>
    private void Show(string? message) { error.Text = message; error.IsVisible = message is not null; }
}
