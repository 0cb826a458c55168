/*
 * Shows and edits one machine's memory settings over remote requests: its sources, its processing
 * engines and the text recognition languages. Starting sets up a watch and then loads, and each
 * load runs three requests before rebuilding the body from their answers. Each row button leads to
 * a request (edit form, removal, engine action or language change), and after a successful request
 * the view reloads everything. Revisions from the last answer go with every write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using static Taldenix.Agent.Common.UI.Controls.Forms;
using static Taldenix.Agent.Common.UI.Controls.PanelParts;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Manages a machine's memory sources and processing engines.  A source is changed
/// through its own form: root, name and exclusions together.
/// </summary>
internal sealed class RemoteMemoryView : RemoteOwnerView
{
    /// <summary>
    /// Engine kind whose installed state enables the language controls.
    /// </summary>
    const string TextRecognition = "TextRecognition";
    /// <summary>
    /// Engine kind that never gets row buttons.
    /// </summary>
    const string Embedding = "Embedding";
    /// <summary>
    /// Source kind that cannot be removed and has no folder field in its form.
    /// </summary>
    const string Application = "Application";

    /// <summary>The machine's memory view beside its binding.</summary>
    /// <param name="services">The remote services the view reads and writes through.</param>
    /// <param name="ui">The plugin's user interface.</param>
    public RemoteMemoryView(RemoteServices services, IPluginUi ui) : base(services, ui) { }

    /// <inheritdoc />
    protected override async Task StartAsync()
    {
        // The watch is set up before the first load, so the view is already subscribed when the
        // data is read.
        await WatchAsync("memory.watch", RemoteEmpty.Value,
            "memory.unwatch", RemoteEmpty.Value, "memory.changed").ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
    }

    /// <inheritdoc />
    protected override async Task LoadAsync()
    {
        // Each answer may come back null, and each section is then left out. A null language list
        // counts as no installed language.
        var sources = await RequestAsync<RemoteMemorySources>(
            "memory.list", RemoteEmpty.Value, "memory").ConfigureAwait(true);
        var processing = await RequestAsync<RemoteMemoryProcessing>(
            "memory.processing", RemoteEmpty.Value, "memory.processing").ConfigureAwait(true);
        var installedLanguages = await RequestAsync<RemoteMemoryLanguages>(
            "memory.languages", RemoteEmpty.Value, "memory.languages").ConfigureAwait(true);
        // The body is cleared only after all three requests finish, so the old content stays in
        // place while they run.
        Body.Children.Clear();

        if (sources is not null)
        {
            Body.Children.Add(RemoteLayout.Section("Sources"));
            foreach (var source in sources.Sources) Body.Children.Add(Source(source));
            // The Add button still follows the note, so an empty list can be filled.
            if (sources.Sources.Count == 0) Body.Children.Add(Note("Memory has no source."));
            Body.Children.Add(RemoteLayout.Buttons(TextButton("Add", "secondary", AddAsync)));
        }

        if (processing is null) return;

        Body.Children.Add(RemoteLayout.Section("Processing"));
        foreach (var engine in processing.Engines) Body.Children.Add(Engine(engine));

        // Language buttons and the picker are enabled only when a text recognition engine reports
        // "Installed".
        var recognizes = processing.Engines.Any(engine => engine.Kind == TextRecognition && engine.State == "Installed");
        Body.Children.Add(Languages(
            processing.Configuration, installedLanguages?.Installed ?? [], recognizes));
    }

    DockPanel Source(RemoteMemorySource source)
    {
        // The first fact is the root path, else the application, else the kind. The second
        // summarises exclusions: directories ["bin"] and extensions [".log"] give "Leaves out bin,
        // .log". Coverage lines follow.
        string[] facts =
        [
            source.RootPath ?? source.Application ?? source.Kind,
            source.Exclusions.Directories.Count + source.Exclusions.FileExtensions.Count > 0
                ? "Leaves out " + string.Join(", ",
                    source.Exclusions.Directories.Concat(source.Exclusions.FileExtensions))
                : null,
            .. source.Coverage,
        ];
        var body = RemoteLayout.Lines(source.Name, facts);
        var edit = RowButton("Edit", () => EditAsync(source, false));

        // An application source gets Edit only, with no Remove button.
        if (source.Kind == Application) return RemoteLayout.ListItem(FlatRow(body, edit), body);
        return RemoteLayout.ListItem(
            FlatRow(body, edit, RowButton("Remove", () => RemoveAsync(source))), body);
    }

    async Task AddAsync()
    {
        // The Harness hands out the new source's id and revision. If no answer comes, nothing
        // opens.
        var revision = await RequestAsync<RemoteMemorySourceRevision>(
            "memory.draft", RemoteEmpty.Value, "memory.source").ConfigureAwait(true);
        if (revision is null) return;
        // The draft starts with an empty name, the FileSystem kind, empty exclusions and the
        // returned revision. It is edited with the draft flag so an unsaved close removes it.
        var draft = new RemoteMemorySource(revision.SourceId, string.Empty, "FileSystem",
            null, null, new RemoteMemoryExclusions([], []), revision.Revision, []);
        await EditAsync(draft, draft: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Edits a source's root, name and exclusions as one form.  The source's revision goes
    /// in the request; a draft closed without saving is removed again.
    /// </summary>
    async Task EditAsync(RemoteMemorySource source, bool draft)
    {
        // This is a local copy, because a save replaces it and a later draft removal must send the
        // newest revision.
        var revision = source.Revision;
        var message = Text(string.Empty, "muted");

        var name = new TextBox { Text = source.Name };
        AutomationProperties.SetName(name, "Source name");

        var root = new TextBox { Text = source.RootPath,
            PlaceholderText = "The folder it reads" };
        AutomationProperties.SetName(root, "Folder");

        var folders = new TextBox { Text = string.Join(Environment.NewLine, source.Exclusions.Directories),
            AcceptsReturn = true, PlaceholderText = "None" };
        AutomationProperties.SetName(folders, "Folders it leaves out");

        var extensions = new TextBox { Text = string.Join(Environment.NewLine, source.Exclusions.FileExtensions),
            AcceptsReturn = true, PlaceholderText = "None" };
        AutomationProperties.SetName(extensions, "Extensions it leaves out");

        var browser = new ContentControl();

        void BrowseRoot()
        {
            browser.Content = new RemoteFolderBrowser(
                Control, "The folder this source reads", root.Text,
                chosen => { root.Text = chosen; browser.Content = null; },
                () => browser.Content = null);
        }
        var browse = Forms.Button("Browse…", "secondary", BrowseRoot);

        ISheet sheet = null;
        var saved = false;

        // The four box texts are joined with a NUL separator into one snapshot. The form counts as
        // dirty when the current snapshot differs from the one taken at opening.
        string Baseline() => string.Join('\0',
            new[] { name, root, folders, extensions }.Select(box => box.Text ?? string.Empty));
        var opened = Baseline();
        bool Dirty() => Baseline() != opened;
        var guard = new RemoteDiscardGuard(
            Ui, "source", Dirty);

        async Task SaveAsync()
        {
            // The boxes hold one entry per line. Only differences are sent: with old directories
            // ["bin","obj"] and a box of "obj" and "node_modules", the request adds
            // ["node_modules"] and removes ["bin"]. A blank root is sent as null, and any other
            // root is trimmed.
            var directories = Lines(folders.Text);
            var extnsions = Lines(extensions.Text);
            var save = new RemoteMemorySave(
                source.SourceId, revision, name.Text ?? string.Empty,
                string.IsNullOrWhiteSpace(root.Text) ? null : root.Text.Trim(),
                new RemoteMemoryExclusions(
                    [.. directories.Except(source.Exclusions.Directories)],
                    [.. extnsions.Except(source.Exclusions.FileExtensions)]),
                new RemoteMemoryExclusions(
                    [.. source.Exclusions.Directories.Except(directories)],
                    [.. source.Exclusions.FileExtensions.Except(extnsions)]));
            // Remote errors, unavailability and timeouts are shown in the form's message line, and
            // the sheet stays open. Any other exception propagates.
            try
            {
                var answer = await Control.RequestAsync<RemoteMemorySourceRevision>(
                    "memory.save", save, "memory.source").ConfigureAwait(true);
                revision = answer.Revision;
                saved = true;
                // On success the revision is kept, the saved flag stops the draft removal, and the
                // sheet is completed.
                sheet?.Complete();
            }
            catch (Exception failure) when (failure is RemoteErrorException
                or RemoteUnavailableException or TimeoutException)
            {
                message.Text = failure is RemoteErrorException error ? error.Shown : failure.Message;
            }
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The sheet is only known once it has been shown, hence the null-conditional calls here
        // and in SaveAsync.
        actions.Children.Add(Forms.Button("Cancel", "ghost", () => sheet?.RequestDismiss()));
        actions.Children.Add(Forms.Button("Save", "primary", SaveAsync));

        var body = Stack(8,
            message,
            Field("Name", name));
        // The synthesized application source has no root the Harness may change; only a
        // filesystem source offers it.
        if (source.Kind != Application)
        {
            body.Children.Add(Field("Folder", Row(root, browse)));
            body.Children.Add(browser);
        }
        body.Children.Add(Row(
            Field("Folders it leaves out", folders),
            Field("Extensions it leaves out", extensions)));

        // The title is "New source" for a draft and otherwise the source's current name. The
        // guard's CanDismiss is passed as the sheet's dismiss check.
        var sheetClosing = await Ui.ShowSheetAsync(new SheetRequest(
            draft ? "New source" : source.Name,
            body,
            actions,
            null,
            guard.CanDismiss)).ConfigureAwait(true);
        // The guard receives the sheet after it is shown, and the method then waits until the
        // sheet completes.
        sheet = sheetClosing;
        guard.Sheet = sheet;
        await sheet.Completion.ConfigureAwait(true);

        // A draft closed without a successful save is removed with the latest known revision.
        if (draft && !saved)
            await RequestAsync<RemoteEmpty>("memory.remove",
                new RemoteMemoryRemove(source.SourceId, revision), "ok").ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Nothing is sent unless the user confirms. The removal carries the revision as listed.
    /// </summary>
    async Task RemoveAsync(RemoteMemorySource source)
    {
        if (!await Ui.ConfirmAsync(new ConfirmationRequest("Remove source",
                $"Memory stops reading {source.Name} on that Harness.", "Remove")).ConfigureAwait(true))
            return;
        await ChangeAsync("memory.remove",
            new RemoteMemoryRemove(source.SourceId, source.Revision)).ConfigureAwait(true);
    }

    DockPanel Engine(RemoteMemoryEngine engine)
    {
        // Size is shown in mebibytes with at most one decimal, so 1572864 bytes shows as "1.5 MB".
        // Null entries stand for facts that do not apply.
        var detail = new[]
        {
            engine.Location,
            engine.State == "Installed"
                ? $"{engine.FileCount} files · {engine.Size / 1048576.0:0.#} MB · {engine.License}"
                : null,
            engine.MissingFile is null ? null : "Missing " + engine.MissingFile,
            engine.Failure,
        };
        var body = RemoteLayout.Lines(engine.Name + " · " + State(engine.State), detail);

        var actions = new List<Control>();
        if (engine.Progress is { } progress)
        {
            // The percentage uses integer division, so 300 of 1200 bytes shows " · 25%". A missing
            // count or a total of zero shows no percentage.
            var transferred = progress.Completed is { } bytes && progress.Total is { } total && total > 0
                ? $" · {(bytes * 100) / total}%"
                : "";
            body.Children.Add(RemoteLayout.Detail(
                $"{progress.Stage}{(progress.Item is null ? "" : " · " + progress.Item)}{transferred}"));
            // While work is in progress, only Cancel is offered, and never for an embedding
            // engine.
            if (engine.Kind != Embedding) actions.Add(RowButton("Cancel", () => EngineAsync(engine, "cancel")));
        }
        else if (engine.Kind != Embedding && engine.State != "Unavailable")
        {
            // A "FilesMissing" engine gets both Download and Remove. An "Installed" engine gets
            // only Remove, and a "NotDownloaded" one only Download.
            if (engine.State != "Installed")
                actions.Add(RowButton("Download", () => EngineAsync(engine, "install")));
            if (engine.State != "NotDownloaded")
                actions.Add(RowButton("Remove", () => EngineAsync(engine, "remove")));
        }
        return RemoteLayout.ListItem(FlatRow(body, actions.ToArray()), body);
    }

    /// <summary>
    /// Any state not matched, including "Unavailable", reads as unavailable.
    /// </summary>
    private static string State(string state) => state switch
    {
        "Installed" => "installed", "NotDownloaded" => "not downloaded",
        "FilesMissing" => "files missing", _ => "unavailable",
    };

    async Task EngineAsync(RemoteMemoryEngine engine, string action)
    {
        // Only removal asks for confirmation, and install and cancel are sent at once. The view
        // reloads only when the Harness answers.
        if (action == "remove" && !await Ui.ConfirmAsync(new ConfirmationRequest("Remove engine",
                $"Remove {engine.Name}'s files from that Harness?", "Remove")).ConfigureAwait(true))
            return;
        if (await RequestAsync<RemoteMemoryEngine>("memory.engine",
                new RemoteMemoryEngineAct(engine.Kind, action), "memory.engine").ConfigureAwait(true) is not null)
            await LoadAsync().ConfigureAwait(true);
    }

    StackPanel Languages(RemoteMemoryConfiguration configuration,
        IReadOnlyList<string> installed, bool recognizes)
    {
        var block = Stack(0, RemoteLayout.Section("Text recognition languages"));
        // Each chosen language is a button that sends a removal of just that language with the
        // configuration's revision.
        var chosen = RemoteLayout.Buttons([.. configuration.OcrLanguages.Select(language =>
        {
            var control = TextButton(language + " ×", "secondary",
                () => LanguagesAsync(configuration.Revision, [], [language]));
            control.IsEnabled = recognizes;
            return (Control)control;
        })]);
        block.Children.Add(chosen);

        // Installed languages already chosen are left out, comparing without regard to case, so
        // "eng" and "ENG" count as the same language.
        var addable = installed.Except(configuration.OcrLanguages, System.StringComparer.OrdinalIgnoreCase).ToArray();
        if (addable.Length > 0)
        {
            var pickable = new List<(string Label, string Value)>();
            pickable.AddRange(addable.Select(language => (language, language)));
            // Choosing an entry sends an addition of that one language.
            var picker = Select(pickable, null,
                language => LanguagesAsync(configuration.Revision, [language], []),
                "Add language");
            picker.IsEnabled = recognizes;
            picker.Classes.Add("panel-selector");
            block.Children.Add(FlatRow(picker));
        }
        // Without installed text recognition, a status note explains why the controls are
        // disabled.
        if (!recognizes) block.Children.Add(Status("Download text recognition to change its languages.", false));
        return block;
    }

    async Task LanguagesAsync(long revision, IReadOnlyList<string> add, IReadOnlyList<string> remove)
    {
        // The configuration revision goes with the lists, and the view reloads only when an answer
        // comes back.
        if (await RequestAsync<RemoteMemoryConfiguration>("memory.languages.save",
                new RemoteMemoryLanguagesSave(revision, add, remove),
                "memory.processing.configuration").ConfigureAwait(true) is not null)
            await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// TrimEntries also strips a trailing carriage return, so Windows line endings split cleanly.
    /// Blank lines are dropped, and null text gives an empty list.
    /// </summary>
    static IReadOnlyList<string> Lines(string text)
        => (text ?? string.Empty)
            .Split('\n', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries);
}
