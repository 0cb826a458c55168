/*
 * Shows one remote session's build actions, its list of runs and the pages of one chosen run, all
 * fetched with RemoteControl requests. StartAsync subscribes to build changes and then fills the
 * actions and runs panels; each "builds.changed" event lists the runs again on the UI thread.
 * Starting, opening or paging a run goes through ReadAsync, which cancels any earlier transfer
 * before it starts a new one. The openRun, openSection and openNext fields remember the last page
 * read, so a refreshed list can resume loading that run where it stopped. DisposeAsync sets
 * disposed, and the continuations that update controls check that flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Code;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteBuildsView : UserControl, IAsyncDisposable
{
    private readonly RemoteServices services;
    private readonly RemoteControl control;
    private readonly Guid sessionId;
    private readonly StackPanel actions = Forms.Stack(6);
    private readonly StackPanel runs = Forms.Stack(4);
    private readonly StackPanel result = Forms.Stack(6);
    private readonly TextBlock message = Forms.Text(string.Empty, "muted");
    /// <summary>
    /// Holds the single "More" button for the open run's page; ShowPage replaces its content on
    /// every page it shows.
    /// </summary>
    private readonly ContentControl more = new();
    private SourceView text;
    private IAsyncDisposable watch;
    /// <summary>
    /// Source of the read in flight, or null when none is running; ShowRunsAsync resumes paging
    /// only while this is null.
    /// </summary>
    private CancellationTokenSource reading;
    /// <summary>
    /// Starts null so that the first "builds.actions" request lets the reply choose the workspace.
    /// </summary>
    private string workspace;
    private Guid? openRun;
    private string openSection = "summary";
    /// <summary>
    /// Start of the open section's next page; null when the last page read had nothing after it.
    /// </summary>
    private int? openNext;
    private bool disposed;

    public RemoteBuildsView(RemoteServices services, Guid sessionId)
    {
        this.services = services;
        control = services.Control;
        this.sessionId = sessionId;
        message.IsVisible = false;
        Content = new ScrollViewer
        {
            Content = Forms.Stack(10, message,
                Forms.Heading("Actions", 3), actions,
                Forms.Heading("Runs", 3), runs, result),
            MaxHeight = 640,
        };
        // Removed again in DisposeAsync; OnEvent posts to the UI thread before it touches any
        // control.
        control.EventReceived += OnEvent;
    }

    public async Task StartAsync()
    {
        try
        {
            // The first delegate sends "builds.watch" and requires an "ok" reply; the second sends
            // "builds.unwatch"; the disposable that is returned is stored in watch.
            var kept = await control.KeepAsync(
                async token => { (await control.SendRequestAsync("builds.watch", RemoteEmpty.Value, token)
                    .ConfigureAwait(false)).Expect("ok"); },
                () => control.SendRequestAsync("builds.unwatch", RemoteEmpty.Value, CancellationToken.None))
                .ConfigureAwait(true);
            // If the view was disposed while KeepAsync was awaited, DisposeAsync saw watch as
            // null, so the subscription is released here instead of being stored.
            if (disposed) await kept.DisposeAsync().ConfigureAwait(true);
            else watch = kept;
        }
        catch (Exception exception) when (exception is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            // A failed watch only shows a message; the actions and runs are still loaded below.
            Say(exception is RemoteErrorException error ? error.Shown : exception.Message);
        }
        await ShowActionsAsync().ConfigureAwait(true);
        await ShowRunsAsync().ConfigureAwait(true);
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        control.EventReceived -= OnEvent;
        await (reading?.CancelAsync() ?? Task.CompletedTask).ConfigureAwait(true);
        // Exchange clears watch before disposing it, so the subscription is released only once.
        var active = Interlocked.Exchange(ref watch, null);
        if (active is not null) await active.DisposeAsync().ConfigureAwait(true);
    }

    private void OnEvent(RemoteMessage message)
    {
        // disposed is checked again when the posted callback runs, because the view can be
        // disposed between posting and running.
        if (message.Type == "builds.changed")
            Dispatcher.UIThread.Post(() => { if (!disposed) _ = ShowRunsAsync(); });
    }

    private async Task ShowActionsAsync()
    {
        var offered = await TryAsync(() => control.RequestAsync<RemoteBuildActions>("builds.actions",
            new RemoteBuildActionsRead(sessionId, workspace), "builds.actions")).ConfigureAwait(true);
        if (offered is null || disposed) return;
        // Takes the workspace from the reply and keeps the previous one if the reply has none.
        workspace = offered.Workspace ?? workspace;
        actions.Children.Clear();
        // The picker appears only with two or more roots; picking one requests the actions for
        // that path and rebuilds this panel.
        if (offered.Workspaces is { Count: > 1 } roots)
        {
            var picker = Forms.Select([.. roots.Select(item => (item.Path, item.Name))], workspace,
                selected => { workspace = selected; _ = ShowActionsAsync(); });
            AutomationProperties.SetName(picker, "Workspace");
            actions.Children.Add(Forms.Field("Workspace", picker));
        }
        if (offered.Workspace is { } path) actions.Children.Add(Forms.Text(path, "muted"));
        if (offered.Problem is { } problem) actions.Children.Add(Forms.Text(problem, "muted"));
        foreach (var action in offered.Actions) actions.Children.Add(Action(action));
        actions.Children.Add(TypedBuild(offered.Profiles));
        actions.Children.Add(TestRun());
    }

    /// <summary>
    /// Builds a row from a JSON action: a name, an optional description and an optional
    /// "parameters" array whose items give a name, a pattern (used as placeholder) and a
    /// description.
    /// </summary>
    private Border Action(JsonElement action)
    {
        var name = Read(action, "name") ?? "action";
        var panel = Forms.Stack(4, Forms.Text(name));
        if (Read(action, "description") is { } description) panel.Children.Add(Forms.Text(description, "muted"));
        var values = new Dictionary<string, TextBox>(StringComparer.Ordinal);
        if (action.TryGetProperty("parameters", out var parameters) && parameters.ValueKind == JsonValueKind.Array)
            foreach (var parameter in parameters.EnumerateArray())
            {
                // Two parameters with the same name share one dictionary key, so only the last
                // box's text is sent for that name.
                var key = Read(parameter, "name") ?? string.Empty;
                var box = new TextBox { PlaceholderText = Read(parameter, "pattern") };
                AutomationProperties.SetName(box, key);
                values[key] = box;
                panel.Children.Add(Forms.Field(Read(parameter, "description") is { } caption
                    ? key + ": " + caption : key, box));
            }
        // Box texts are read when Run is clicked; an action without parameters sends null instead
        // of an empty map, and an empty box sends an empty string.
        var run = Forms.Button("Run", "secondary", () => StartRunAsync(new(
            "action", name,
            values.Count == 0 ? null : values.ToDictionary(
                pair => pair.Key, pair => pair.Value.Text ?? string.Empty, StringComparer.Ordinal),
            null, null, null, null, null, null, null, false, false, workspace)), ButtonSize.Small);
        run.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(run);
        return Forms.ListRow(panel);
    }

    private Border TypedBuild(IReadOnlyList<string> profiles)
    {
        var target = new TextBox { PlaceholderText = "The solution or project" };
        AutomationProperties.SetName(target, "Build target");
        var configuration = new TextBox { PlaceholderText = "Debug" };
        AutomationProperties.SetName(configuration, "Configuration");
        // The picker writes the chosen profile into this local; the empty entry stands for the
        // default profile and is sent as null through Blank.
        var profile = string.Empty;
        var picker = Forms.Select(
        [
            (string.Empty, "The default profile"),
            .. profiles.Select(item => (item, item)),
        ], string.Empty, picked => profile = picked);
        return Forms.ListRow(Forms.Stack(4, Forms.Text("Build"),
            Forms.Row(Forms.Field("Target", target), Forms.Field("Configuration", configuration),
                Forms.Field("Profile", picker)),
            Forms.Button("Build", "secondary", () => StartRunAsync(new(
                "build", null, null, "build", Blank(target.Text), null, null, Blank(configuration.Text),
                null, Blank(profile), false, false, workspace)), ButtonSize.Small)));
    }

    private Border TestRun()
    {
        var project = new TextBox { PlaceholderText = "The test project" };
        AutomationProperties.SetName(project, "Test project");
        var filter = new TextBox { PlaceholderText = "Every test" };
        AutomationProperties.SetName(filter, "Test filter");
        return Forms.ListRow(Forms.Stack(4, Forms.Text("Test"),
            Forms.Row(Forms.Field("Test project", project), Forms.Field("Filter", filter)),
            Forms.Button("Test", "secondary", () => StartRunAsync(new(
                "test", null, null, null, null, Blank(project.Text),
                JsonSerializer.SerializeToElement(string.IsNullOrWhiteSpace(filter.Text)
                    ? new Dictionary<string, string> { ["kind"] = "all" }
                    : new Dictionary<string, string> { ["kind"] = "filter", ["filter"] = filter.Text.Trim() }),
                null, null, null, false, false, workspace)), ButtonSize.Small)));
    }

    /// <summary>
    /// After a run starts, the list is refreshed first and then the new run's summary is opened.
    /// </summary>
    private async Task StartRunAsync(RemoteBuildStartRequest start)
    {
        var started = await TryAsync(() => control.RequestAsync<RemoteBuildStarted>("build.start",
            new RemoteBuildStart(sessionId, start), "build")).ConfigureAwait(true);
        if (started is null) return;
        await ShowRunsAsync().ConfigureAwait(true);
        await ReadAsync(started.RunId).ConfigureAwait(true);
    }

    private async Task ShowRunsAsync()
    {
        var listed = await TryAsync(() => control.RequestAsync<RemoteBuildRuns>("builds.list",
            new RemoteBuildsList(sessionId), "builds")).ConfigureAwait(true);
        if (listed is null || disposed) return;
        runs.Children.Clear();
        AddRuns(listed);
        if (listed.Runs.Count == 0) runs.Children.Add(Forms.Text("This session has no build run.", "muted"));
        // When a run page is open, has more to load and no read is running, each refresh continues
        // that section from openNext and appends to the text already shown.
        if (openRun is Guid selected && openNext is int next && reading is null)
            await ReadAsync(selected, openSection, next).ConfigureAwait(true);
    }

    /// <summary>
    /// Appends rows to runs; it serves both the first page and each later page fetched with More.
    /// </summary>
    private void AddRuns(RemoteBuildRuns listed)
    {
        foreach (var run in listed.Runs)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6.0 };
            actions.Children.Add(Forms.Button("Open", "ghost", () => ReadAsync(run.RunId), ButtonSize.ExtraSmall));
            // Cancel is enabled only while the run has no EndedAt.
            actions.Children.Add(Forms.Button("Cancel", "ghost", () => CancelRunAsync(run.RunId), ButtonSize.ExtraSmall,
                enabled: run.EndedAt is null));
            var text = Forms.Stack(2, Forms.Text(run.Target + " · " + run.State),
                Forms.Text(run.Started.ToLocalTime().ToString("g"), "muted"));
            runs.Children.Add(RemoteLayout.ListItem(Forms.ListRow(text, actions), text));
        }
        if (listed.Next is not { } start) return;
        // Declared first so the click handler can refer to its own button.
        Button more = null;
        more = Forms.Button($"More ({listed.Omitted:N0})", "ghost", async () =>
        {
            var later = await this.TryAsync(() => control.RequestAsync<RemoteBuildRuns>("builds.list",
                new RemoteBuildsList(sessionId, start), "builds")).ConfigureAwait(true);
            // If ShowRunsAsync rebuilt the list meanwhile, this button is no longer in runs, so
            // the later page is dropped rather than added to the fresh list.
            if (later is null || disposed || more is null || !runs.Children.Contains(more)) return;
            runs.Children.Remove(more);
            AddRuns(later);
        }, ButtonSize.Small);
        more.HorizontalAlignment = HorizontalAlignment.Left;
        runs.Children.Add(more);
    }

    private async Task CancelRunAsync(Guid runId)
    {
        var cancelled = await TryAsync(() => control.RequestAsync<RemoteBuildCancelled>("build.cancel",
            new RemoteBuildCancel(sessionId, runId), "build.cancelled")).ConfigureAwait(true);
        // Settled means the run already ended, so its terminal state is shown; otherwise the run
        // is still stopping.
        if (cancelled is not null) services.Toast(cancelled.Settled
            ? "The run stopped: " + cancelled.TerminalState + "." : "The run is stopping.");
    }

    /// <summary>
    /// A null start reads a section from its beginning; a given start fetches a later page that
    /// ShowPage appends.
    /// </summary>
    private async Task ReadAsync(Guid runId, string section = "summary", int? start = null)
    {
        // The cancelled read's finally leaves reading alone, because reading already points at a
        // newer source by then.
        if (reading is not null) await reading.CancelAsync().ConfigureAwait(true);
        using var read = new CancellationTokenSource();
        reading = read;
        // A new transfer id for each read goes both into the request and to ReadTransferAsync.
        var transfer = Guid.NewGuid();
        RemoteBuildPage page;
        // A cancelled read returns quietly; the listed errors are shown in message and leave the
        // open state unchanged.
        try
        {
            page = await RemoteDownload.ReadTransferAsync<RemoteBuildPage>(
                new RemoteUpload.Request(control.SendRequestAsync), "build.read", new RemoteBuildRead(
                    sessionId, runId, section, start, transfer), transfer, read.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) when (exception is RemoteErrorException or RemoteUnavailableException or
            TimeoutException or RelayFrameTooLargeException or JsonException)
        {
            Say(exception is RemoteErrorException error ? error.Shown : exception.Message);
            return;
        }
        finally { if (reading == read) reading = null; }
        if (disposed) return;
        openRun = runId;
        // Section and next come from the page, not from the request.
        openSection = page.Section;
        openNext = page.Next;
        ShowPage(runId, page, start is not null);
    }

    private void ShowPage(Guid runId, RemoteBuildPage page, bool continued)
    {
        // A fresh read, or the first page, rebuilds the section buttons (the current one marked
        // "secondary") and a new SourceView that starts from the indented frame.
        if (!continued || text is null)
        {
            result.Children.Clear();
            result.Children.Add(Forms.Row(Sections.Select(name => Forms.Button(
                CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name),
                name == page.Section ? "secondary" : "ghost",
                () => ReadAsync(runId, name), ButtonSize.ExtraSmall)).ToArray()));
            text = new SourceView { Language = ".json", MinHeight = 240 };
            result.Children.Add(text);
            result.Children.Add(more);
            text.Text = JsonSerializer.Serialize(page.Frame, Indented);
        }
        var next = new StringBuilder(text.Text);
        // String units are appended as they are, other units as indented JSON, each on its own
        // line.
        foreach (var unit in page.Units)
            next.Append(Environment.NewLine).Append(unit.ValueKind == JsonValueKind.String
                ? unit.GetString() : JsonSerializer.Serialize(unit, Indented));
        text.Text = next.ToString();
        Button page2 = null;
        if (page.Next is int start) page2 = Forms.Button("More", "ghost",
            () => ReadAsync(runId, page.Section, start), ButtonSize.Small);
        if (page2 is not null) page2.HorizontalAlignment = HorizontalAlignment.Left;
        // Setting null removes the previous button when the page has no next start.
        more.Content = page2;
    }

    /// <summary>
    /// Returns the named property only when the element is an object and the value is a string;
    /// otherwise it returns null.
    /// </summary>
    private static string Read(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    /// <summary>
    /// Sets the order of the section buttons; each name is title-cased, so "diagnostics" shows as
    /// "Diagnostics".
    /// </summary>
    private static readonly string[] Sections = ["summary", "diagnostics", "tests", "log", "artifacts"];

    /// <summary>
    /// On success the message is cleared; the listed remote errors are shown and give null, and any
    /// other exception propagates to the caller.
    /// </summary>
    private async Task<T> TryAsync<T>(Func<Task<T>> request) where T : class
    {
        try
        {
            var value = await request().ConfigureAwait(true);
            Say(null);
            return value;
        }
        catch (Exception exception) when
            (exception is RemoteErrorException or RemoteUnavailableException or TimeoutException or
                RelayFrameTooLargeException)
        {
            Say(exception is RemoteErrorException error ? error.Shown : exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Null hides the message line; any other text, even an empty one, shows it.
    /// </summary>
    private void Say(string text)
    {
        message.Text = text ?? string.Empty;
        message.IsVisible = text is not null;
    }
}
