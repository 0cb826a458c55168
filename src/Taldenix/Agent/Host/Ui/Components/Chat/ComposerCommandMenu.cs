/*
 * Shows a menu under the chat composer that suggests commands for the current draft and previews a
 * prompt a command has prepared. A draft of a slash and a partial name with no whitespace lists
 * built-in commands and plugin namespaces by prefix. A draft that parses to a namespace owned by a
 * registered source loads that source's catalog per session and namespace. It then lists matching
 * entries or, for a resolved entry, its arguments and debounced value completions. Show and
 * DraftChanged store the snapshot and draft and call Render, which rebuilds only when a MenuShown
 * snapshot differs. Background loads and completions post results to the UI thread and render
 * again.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Markdown;
using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// Discoverable composer commands, command-argument completion, and the session-scoped preview of
/// a prepared prompt. Plugins discover commands; Avalonia only presents and submits the current,
/// session-owned offer. State never follows an individual conversation pane across a session move.
/// </summary>
public sealed class ComposerCommandMenu : UserControl
{
    /// <summary>
    /// Built once from the built-in namespaces as name and description pairs; Commands matches them
    /// by case-insensitive prefix alongside the plugin namespaces.
    /// </summary>
    private static readonly (string Id, string Use)[] KnownCommands =
        ComposerNamespaces.BuiltIn.Select(command => (command.Name, command.Description)).ToArray();

    private sealed record CatalogState(ComposerCatalog? Catalog, string? Error);
    /// <summary>
    /// DraftRevision is the composer revision read before the command ran, so PrepareDraft and
    /// ClearDraft can tell whether the user edited the draft meanwhile.
    /// </summary>
    private sealed record OfferedPrompt(
        Guid SessionId,
        PreparedPrompt? Prompt,
        string? Message,
        long DraftRevision)
    {
        public bool Conflict { get; init; }
        public bool Sending { get; init; }
    }

    private readonly ConversationViews views;
    private readonly ComposerCommandSources sources;
    private readonly ISessionCommands sessionCommands;
    /// <summary>
    /// Keys use the lower-cased namespace, so "/Git" and "/git" share one cached catalog per
    /// session.
    /// </summary>
    private readonly Dictionary<(Guid Session, string Namespace), CatalogState> catalogs = new();
    /// <summary>
    /// Keys whose catalog load is in flight, so CatalogFor starts at most one load per key until
    /// the result is posted.
    /// </summary>
    private readonly HashSet<(Guid Session, string Namespace)> loading = new();
    private readonly ContentControl offered = new();
    private readonly ContentControl commands = new();
    private string draft = string.Empty;
    private ConversationSnapshot? session;
    private OfferedPrompt? offer;
    /// <summary>
    /// Debounce before a completion request is sent; a newer keystroke cancels the wait.
    /// </summary>
    internal TimeSpan CompletionDelay { get; set; } = TimeSpan.FromMilliseconds(150);
    internal TimeSpan CompletionTimeout { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Token source of the newest completion request; CompleteAsync compares by reference to drop
    /// results of superseded requests.
    /// </summary>
    private CancellationTokenSource? completing;
    /// <summary>
    /// Values are shown only while Key still equals the key computed from the current draft and
    /// catalog.
    /// </summary>
    private (string Key, ComposerCompletion Values)? completion;
    private string? completionNote;
    /// <summary>
    /// Everything Render draws from; record equality lets Render skip rebuilding when nothing it
    /// depends on changed.
    /// </summary>
    private sealed record MenuShown(
        Guid? Session,
        Guid Project,
        string Draft,
        OfferedPrompt? Offer,
        CatalogState? Catalog,
        (string Key, ComposerCompletion Values)? Completion,
        string? Note,
        ShownList<ComposerSourceDescription> Sources);
    private MenuShown? drawn;

    public ComposerCommandMenu(ConversationViews views, ComposerCommandSources sources, ISessionCommands sessionCommands)
    {
        this.views = views;
        this.sources = sources;
        this.sessionCommands = sessionCommands;
        Content = new StackPanel { Spacing = 8, Children = { offered, commands } };
    }

    /// <summary>
    /// The parsed draft, but only when a registered source owns its namespace; a command line for
    /// an unknown namespace yields null and no namespace menu.
    /// </summary>
    private ComposerCommandLine? Namespaced
    {
        get
        {
            var line = ComposerCommandLine.Parse(draft);
            return line is not null && sources.Find(line.Namespace) is not null ? line : null;
        }
    }

    public void Show(ConversationSnapshot current, string text)
    {
        session = current;
        draft = text;
        Render();
    }

    /// <summary>
    /// Forgetting runs before RequestCompletion, so a namespace switch finds no cached catalog,
    /// clears completion, and Render then starts a fresh load through CatalogFor.
    /// </summary>
    public void DraftChanged(ConversationSnapshot current, string before, string after)
    {
        session = current;
        draft = after;
        var changed = ComposerCommandLine.Parse(after);
        if (changed is not null && ComposerCommandLine.Parse(before)?.Namespace != changed.Namespace)
            Forget(current.Id, changed.Namespace);
        RequestCompletion(current.Id);
        Render();
    }

    /// <summary>
    /// Returns true only when the source ran and had nothing to show; a prepared prompt or message
    /// becomes the offer and the result is false.
    /// </summary>
    public async Task<bool> InvokeAsync(Guid sessionId, ComposerCommandLine line, ComposerCommandSources.Registration source, string typed)
    {
        // Read before any await so the offer remembers the draft as it was when the command
        // started.
        var before = views.For(sessionId).DraftRevision;
        var key = (sessionId, line.Namespace.ToLowerInvariant());
        if (!catalogs.TryGetValue(key, out var state) || state.Catalog is null)
        {
            // A catalog fetched here is cached directly, without the loading set; a source error
            // is reported to the conversation and aborts.
            try { catalogs[key] = state = new(await source.GetCatalogAsync(new(ProjectId, sessionId)), null); }
            catch (ComposerSourceException ex) { views.Said(sessionId, ex.Message); return false; }
        }
        var catalog = state.Catalog!;
        if (line.Resolve(catalog) is not var (entry, values))
        {
            // A bare namespace gets a hint and the draft is reset to the namespace so the entry
            // list appears.
            if (line.Words.Count == 0) { views.Said(sessionId, $"Type a /{line.Namespace} command, or pick one below."); UseCommand(line.Namespace); }
            else views.Said(sessionId, $"/{line.Namespace} {string.Join(' ', line.Words)} is not a command. Pick one below.");
            return false;
        }
        // The typed command is recorded before the source runs; if recording fails, the source is
        // never invoked.
        try { await sessionCommands.RecordCommandAsync(sessionId, typed); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            views.Said(sessionId, $"The command did not run: {ex.Message}");
            return false;
        }
        var invoked = false;
        try
        {
            var result = await source.InvokeAsync(new(new(ProjectId, sessionId), catalog.Revision, entry.Id, values, before));
            // An empty result clears any earlier offer, so a stale preview does not linger after a
            // later command.
            offer = result.Prompt is null && result.Message is null ? null : new(sessionId, result.Prompt, result.Message, before);
            invoked = offer is null;
        }
        catch (ComposerSourceException ex)
        {
            // Dropping the catalog makes the next render reload it.
            Forget(sessionId, line.Namespace);
            views.Said(sessionId, ex.Message);
        }
        Render();
        return invoked;
    }

    /// <summary>
    /// Guid.Empty until a snapshot has been shown.
    /// </summary>
    private Guid ProjectId => session?.Session.ProjectId ?? Guid.Empty;

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Cancelling stops a debounced request from posting into a detached control; nulling keeps
        // a later RequestCompletion from disposing it twice.
        completing?.Cancel();
        completing?.Dispose();
        completing = null;
    }

    private void Render()
    {
        // The catalog state is part of the snapshot, so a load finishing for the current namespace
        // forces a rebuild.
        var shown = new MenuShown(
            session?.Id, ProjectId, draft, offer,
            session is null ? null : Namespaced is { } line
                ? catalogs.GetValueOrDefault((session.Id, line.Namespace.ToLowerInvariant()))
                : null,
            completion, completionNote, new(sources.List()));
        if (shown == drawn) return;
        drawn = shown;
        // An offer from another session stays stored but hidden, and reappears if that session is
        // shown again before the offer is replaced or dismissed.
        offered.Content = offer is { } current && current.SessionId == session?.Id
            ? Offered(current)
            : null;
        commands.Content = Commands();
    }

    private StackPanel Offered(OfferedPrompt current)
    {
        var panel = new StackPanel { Spacing = 6, Classes = { "prepared-prompt" } };
        AutomationProperties.SetName(panel, "Prepared prompt");
        if (current.Message is not null)
            panel.Children.Add(Text(current.Message, "note"));
        var actions = new WrapPanel { ItemSpacing = 6, LineSpacing = 6, Classes = { "prepared-actions" } };
        if (current.Prompt is { } prompt)
        {
            // Long previews are cut at 1200 characters; a 1500-character prompt shows its first
            // 1200 followed by an ellipsis.
            panel.Children.Add(Text(prompt.Text.Length > 1200 ? prompt.Text[..1200] + "…" : prompt.Text, "prepared-preview"));
            if (prompt.Attachments.Count > 0)
                panel.Children.Add(Text(prompt.Attachments.Count == 1 ? "1 attachment" : $"{prompt.Attachments.Count} attachments", "note"));
            foreach (var diagnostic in prompt.Provenance?.Diagnostics ?? [])
                panel.Children.Add(Text(diagnostic.Message, diagnostic.Severity == PromptProjectionSeverity.Error ? "attach-error" : "note"));
            // After a conflict, Review is replaced by Replace draft, which reruns preparation with
            // the revision the view reported.
            if (current.Conflict)
            {
                panel.Children.Add(Text("The draft changed while the prompt was prepared. Replacing it discards what is there now.", "attach-error"));
                actions.Children.Add(Button("Replace draft", "primary", ReplaceDraft));
            }
            else actions.Children.Add(Button("Review", "primary", ReviewOffered));
            // Send stays disabled while an enqueue is pending or the prompt reports it cannot be
            // sent as prepared.
            var send = Button("Send now", "outline", SendOfferedAsync, enabled: !prompt.BlocksSend() && !current.Sending);
            ToolTip.SetTip(send, prompt.BlocksSend() ? "A required part of this prompt cannot be sent as prepared. Review it instead." : "Queue this prompt now");
            actions.Children.Add(send);
        }
        actions.Children.Add(Button("Dismiss", "ghost", () => { offer = null; Render(); }));
        panel.Children.Add(actions);
        return panel;
    }

    private StackPanel? Commands()
    {
        if (session is null) return null;
        var panel = new StackPanel { Spacing = 2, Classes = { "commands" } };
        // Prefix mode: "/gi" lists every built-in or namespace id starting with "gi", and "/"
        // alone lists all. Any whitespace switches to namespace mode below.
        if (draft.StartsWith('/') && !draft.Any(char.IsWhiteSpace))
        {
            var typed = draft[1..];
            var available = KnownCommands.Concat(
                sources.List().Select(source => (Id: source.NamespaceId, Use: source.DisplayName + " commands")))
                .Where(command => command.Id.StartsWith(typed, StringComparison.OrdinalIgnoreCase));
            foreach (var (id, what) in available)
            {
                var chosen = id;
                panel.Children.Add(Command("/" + id, what, () => UseCommand(chosen)));
            }
            // Null rather than an empty panel, so the slot collapses when nothing matches.
            return panel.Children.Count is > 0 ? panel : null;
        }

        var line = Namespaced;
        if (line is null) return null;
        panel.Classes.Add("namespace-commands");
        // This can start a background load; a null result means it is still loading.
        var catalog = CatalogFor(session.Id, line.Namespace);
        if (catalog?.Error is { } error) panel.Children.Add(Text(error, "attach-error", "command-status"));
        else if (catalog is null) panel.Children.Add(Text($"Loading /{line.Namespace} commands…", "note", "command-status"));
        else if (catalog.Catalog is null) return panel;
        else if (line.Resolve(catalog.Catalog) is { Entry.TextArgument: null } resolved)
        {
            panel.Children.Add(Text($"/{line.Namespace} {string.Join(' ', resolved.Entry.Words)}" + (resolved.Entry.Description is null ? "" : " — " + resolved.Entry.Description), "command-heading"));
            foreach (var argument in resolved.Entry.Arguments)
            {
                var chosen = argument;
                // Required arguments read "name=" and optional ones "name=?".
                panel.Children.Add(Command(argument.Name + "=" + (argument.Required ? "" : "?"), (argument.Required ? "Required. " : "Optional. ") + argument.Description, () => UseArgument(chosen), "composer-argument"));
            }
            // Values computed for other words, arguments or an older catalog revision produce a
            // different key and are not shown.
            if (completion is ({ Key: var key, Values: var values }) && key == CompletionKey(session.Id, line, catalog.Catalog))
            {
                foreach (var value in values.Values)
                {
                    var picked = value;
                    panel.Children.Add(Command(value, null, () => UseValue(picked), "composer-value"));
                }
                if (values.HasMore) panel.Children.Add(Text("More values exist. Keep typing to narrow them.", "note", "command-status"));
            }
            if (completionNote is { } note) panel.Children.Add(Text(note, "note", "command-status"));
        }
        else
        {
            // Entries are kept in catalog order, taking those matched by the typed words or
            // offered as text entries.
            var matching = line.Matching(catalog.Catalog);
            var text = line.TextEntries(catalog.Catalog);
            var entries = catalog.Catalog.Entries
                .Where(entry => matching.Contains(entry) || text.Contains(entry))
                .ToArray();
            if (entries.Length is 0) panel.Children.Add(Text($"No /{line.Namespace} command matches.", "note", "command-status"));
            foreach (var entry in entries)
            {
                var chosen = entry;
                // An entry taking free text shows its argument as a placeholder, e.g. "/git commit
                // <message>".
                panel.Children.Add(Command(string.Join(' ', new[] { "/" + line.Namespace }.Concat(entry.Words)) + (entry.TextArgument is not null ? " <" + entry.TextArgument.Name + ">" : ""), entry.Description, () => UseEntry(line.Namespace, chosen)));
            }
        }
        return panel;
    }

    private static Button Command(string name, string? what, Action use, string? kind = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { Text(name, "command-name") } };
        if (what is not null) row.Children.Add(Text(what, "command-what"));
        // The name serves as the initial button label and is then replaced by a row holding the
        // name and its description.
        var button = Button(name, "ghost", use, ButtonSize.Small);
        button.Content = row;
        button.Classes.Add("command");
        if (kind is not null) button.Classes.Add(kind);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        return button;
    }

    private CatalogState? CatalogFor(Guid sessionId, string namespaceId)
    {
        var key = (sessionId, namespaceId.ToLowerInvariant());
        if (catalogs.TryGetValue(key, out var state)) return state;
        // The load runs unawaited; its result arrives through the UI-thread post in
        // LoadCatalogAsync.
        if (loading.Add(key)) LoadCatalogAsync(key);
        return null;
    }

    /// <summary>
    /// The loading set is untouched, so a load already running for this key will still store its
    /// result later.
    /// </summary>
    private void Forget(Guid sessionId, string namespaceId)
    {
        catalogs.Remove((sessionId, namespaceId.ToLowerInvariant()));
        completion = null;
        completionNote = null;
    }

    private async Task LoadCatalogAsync((Guid Session, string Namespace) key)
    {
        CatalogState state;
        try
        {
            // A namespace removed since the load began becomes an error state instead of an
            // exception.
            var source = sources.Find(key.Namespace) ?? throw new ComposerSourceException($"/{key.Namespace} is no longer offered.");
            // ProjectId is read from whichever session is current when the load starts.
            var catalog = await source.GetCatalogAsync(new(ProjectId, key.Session));
            state = new(catalog, null);
        }
        catch (ComposerSourceException ex)
        {
            state = new(null, ex.Message);
        }
        // The collections are mutated only on the UI thread, where Render also reads them.
        Dispatcher.UIThread.Post(() =>
        {
            loading.Remove(key);
            catalogs[key] = state;
            Render();
        });
    }

    /// <summary>
    /// One line each for session, lower-cased namespace, catalog revision, words, then each
    /// argument as key=value; changing any of them changes the key, e.g. a new catalog revision
    /// invalidates the cached values.
    /// </summary>
    private static string CompletionKey(Guid sessionId, ComposerCommandLine line, ComposerCatalog catalog) =>
        $"{sessionId:N}\n{line.Namespace.ToLowerInvariant()}\n{catalog.Revision}\n{string.Join(' ', line.Words)}\n" +
        string.Join("\n", line.Arguments.Select(pair => pair.Key + "=" + pair.Value));

    private void RequestCompletion(Guid sessionId)
    {
        // Every draft change cancels the previous request, even when no new request follows.
        completing?.Cancel();
        completing?.Dispose();
        completing = null;
        completionNote = null;
        // A request goes out only when the user is typing a value, the catalog is cached, the
        // entry resolves, the typed key is one of its arguments, and the source still exists.
        if (Namespaced is not { Typing: { } typing } line
            || !catalogs.TryGetValue((sessionId, line.Namespace.ToLowerInvariant()), out var state)
            || state.Catalog is not { } catalog
            || line.Resolve(catalog) is not { } resolved
            || !resolved.Entry.Arguments.Any(argument => argument.Name == typing.Key)
            || sources.Find(line.Namespace) is not { } source)
        {
            completion = null;
            return;
        }
        var key = CompletionKey(sessionId, line, catalog);
        // Stored before starting, so the reference check in CompleteAsync recognises this request
        // as the newest.
        var cancel = completing = new();
        var values = new Dictionary<string, string>(line.ArgumentValues(), StringComparer.Ordinal);
        // The argument being typed travels separately as its partial value, not among the settled
        // values.
        values.Remove(typing.Key);
        var request = new ComposerCompletionRequest(new(ProjectId, sessionId), catalog.Revision, resolved.Entry.Id, typing.Key, typing.Value, values);
        CompleteAsync(source, request, key, cancel);
    }

    private async Task CompleteAsync(ComposerCommandSources.Registration source, ComposerCompletionRequest request, string key, CancellationTokenSource cancel)
    {
        string? note = null;
        ComposerCompletion? values = null;
        try
        {
            // Cancellation during the debounce means a newer keystroke arrived, so the method
            // returns without posting.
            await Task.Delay(CompletionDelay, cancel.Token);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
            limit.CancelAfter(CompletionTimeout);
            // A cancel with the outer token still live can only come from the timeout, which
            // becomes a note instead of silence.
            try { values = await source.CompleteAsync(request, limit.Token); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            { note = "Completion took too long. Type the value."; }
        }
        catch (OperationCanceledException) { return; }
        catch (ObjectDisposedException) { return; }
        catch (ComposerSourceException ex)
        { note = "Completion is unavailable: " + ex.Message + " Type the value."; }
        Dispatcher.UIThread.Post(() =>
        {
            // Results are dropped unless this is still the newest request and the draft, catalog
            // and key still match what was requested.
            if (!ReferenceEquals(completing, cancel) || cancel.IsCancellationRequested
                || session is null || Namespaced is not { } line
                || !catalogs.TryGetValue((session.Id, line.Namespace.ToLowerInvariant()), out var state)
                || state.Catalog is not { } catalog || CompletionKey(session.Id, line, catalog) != key)
                return;
            // After a timeout or source error the values are null, so stale suggestions are
            // cleared and only the note shows.
            completion = values is null ? null : (key, values);
            completionNote = note;
            Render();
        });
    }

    private void UseCommand(string name)
    {
        if (session is null) return;
        var namespaced = sources.Find(name) is not null;
        // A namespace gets a trailing space, e.g. "/git ", so the next word starts entry matching;
        // a built-in like "/help" gets none.
        views.SetDraft(session.Id, namespaced ? "/" + name + " " : "/" + name);
        if (namespaced) Forget(session.Id, name);
    }

    private void UseEntry(string namespaceId, ComposerEntry entry)
    {
        if (session is null) return;
        views.SetDraft(session.Id, string.Join(' ', new[] { "/" + namespaceId }.Concat(entry.Words)) + " ");
        // Read back from the view because RequestCompletion parses the draft field.
        draft = views.For(session.Id).Draft;
        RequestCompletion(session.Id);
    }

    private void UseArgument(ComposerArgument argument)
    {
        if (session is null) return;
        var current = views.For(session.Id).Draft;
        // A space is inserted only when needed: "/git log" becomes "/git log branch=", while "/git
        // log " just gets "branch=" appended.
        views.SetDraft(session.Id, (current.Length == 0 || char.IsWhiteSpace(current[^1]) ? current : current + " ") + argument.Name + "=");
        draft = views.For(session.Id).Draft;
        RequestCompletion(session.Id);
    }

    private void UseValue(string value)
    {
        if (session is null || Namespaced is not { Typing: { } typing }) return;
        var current = views.For(session.Id).Draft;
        // The last occurrence is taken because the value being typed sits at the end of the draft.
        var start = current.LastIndexOf(typing.Key + "=", StringComparison.Ordinal);
        if (start < 0) return;
        // Everything from that key onward is replaced: "/git log branch=ma" with "main" becomes
        // "/git log branch=" plus the quoted value and a trailing space.
        views.SetDraft(session.Id, current[..start] + typing.Key + "=" + ComposerCommandLine.Quote(value) + " ");
        completion = null;
        completionNote = null;
    }

    private void ReviewOffered()
    {
        if (offer is not { Prompt: { } prompt } current) return;
        var result = views.PrepareDraft(current.SessionId, prompt, current.DraftRevision);
        // Applied removes the offer; Conflict keeps it with the view's newer revision; any other
        // status keeps it with a retry message.
        offer = result.Status switch
        {
            DraftPreparationStatus.Applied => null,
            DraftPreparationStatus.Conflict => current with { Conflict = true, DraftRevision = result.DraftRevision },
            _ => current with { Message = "The draft cannot be changed right now. Try again." },
        };
        Render();
    }

    private void ReplaceDraft()
    {
        if (offer is not { Conflict: true } current) return;
        // Conflict is cleared first so the rerun can show the Review action again if preparation
        // does not conflict.
        offer = current with { Conflict = false };
        ReviewOffered();
    }

    private async Task SendOfferedAsync()
    {
        // The Sending flag guards against a second click enqueuing the same prompt twice.
        if (offer is not { Prompt: { } prompt } current || current.Sending || prompt.BlocksSend()) return;
        offer = current with { Sending = true };
        // Rendering before the await disables Send while the enqueue is pending.
        Render();
        try
        {
            await sessionCommands.EnqueuePromptAsync(current.SessionId, prompt.ToInput());
            offer = null;
            // The draft is cleared against the revision captured before the command ran.
            views.ClearDraft(current.SessionId, current.DraftRevision);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Built from the offer captured before Sending was set, so a failure re-enables Send.
            offer = current with { Message = "The prompt was not queued: " + ex.Message };
        }
        Render();
    }
}
