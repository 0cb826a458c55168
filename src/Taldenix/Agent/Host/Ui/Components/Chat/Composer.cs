/*
 * Binds a prompt box to a per-session draft kept in ConversationViews. Every edit writes through
 * to the views. Any change from the sessions, the navigation or the views reruns ReadAsync, which
 * snapshots the selected session, and Render then pushes that snapshot into the controls.
 * Submitting trims the draft: a leading slash goes to CommandAsync, and anything else goes to
 * views.SendAsync. Files come in through the picker or a drop and are attached to the selected
 * session through the views.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// The selected session's prompt box: the draft kept per session in <see cref="ConversationViews"/>,
/// its staged files, the model chips and the send (or stop) button. Enter sends, Shift+Enter breaks
/// the line. A draft starting with / is a command: the built-in ones (<see cref="ComposerNamespaces.BuiltIn"/>)
/// run here, a plugin namespace through <see cref="ComposerCommandMenu"/>.
/// </summary>
public sealed class Composer : Watching<Composer.Shown>
{
    private readonly ShellContext shell;
    private readonly ISessionsView sessions;
    private readonly ISessionCommands sessionCommands;
    private readonly ConversationViews views;
    private readonly SessionCommands commands;
    private readonly IFilePicker picker;
    private readonly ComposerCommandSources sources;
    private readonly ComposerCommandMenu menu;
    private readonly ComposerDrops drops;
    /// <summary>
    /// AcceptsReturn lets Shift+Enter insert a line break. Plain Enter is intercepted first by the
    /// tunnelling key handler.
    /// </summary>
    private readonly TextBox prompt = new()
    {
        AcceptsReturn = true,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        MaxHeight = 240,
        Watermark = "Ask anything, or type / for commands",
    };
    private readonly Button go;
    private readonly WrapPanel files = Forms.Row();
    private readonly TextBlock help = Forms.Text(string.Empty, "muted");
    private readonly TextBlock error = Forms.Text(string.Empty, "error");
    /// <summary>
    /// The session from the last ReadAsync. Every action uses it, so each one acts on the session
    /// that was on screen at the last read.
    /// </summary>
    private ConversationSnapshot? active;
    /// <summary>
    /// True while Render writes the text, so TextChanged does not store that write back as a user
    /// edit.
    /// </summary>
    private bool syncing;

    public Composer(
        ShellContext shell,
        ISessionsView sessions,
        ISessionCommands sessionCommands,
        ConversationViews views,
        SessionCommands commands,
        OverlayState overlays,
        IFilePicker picker,
        ComposerCommandSources sources,
        ModelChips chips,
        Func<IClipboardService> clipboard)
    {
        this.shell = shell;
        this.sessions = sessions;
        this.sessionCommands = sessionCommands;
        this.views = views;
        this.commands = commands;
        this.picker = picker;
        this.sources = sources;
        menu = new ComposerCommandMenu(views, sources, sessionCommands);
        // ComposerDrops reads the selected id lazily and treats an id as valid only when it still
        // has a conversation.
        drops = new ComposerDrops(views, () => sessions.Navigation.SelectedSessionId, id => sessions.Conversation(id) is not null);
        prompt.Classes.Add("composer-prompt");
        AutomationProperties.SetName(prompt, "Prompt");
        prompt.TextChanged += (_, _) => DraftEdited();
        // Tunnel routing lets the handler see Enter before the TextBox inserts a newline.
        prompt.AddHandler(KeyDownEvent, OnPromptKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The click handler decides between send and stop at click time, not at render time.
        go = Forms.Button("↑", "go", SendOrStopAsync);
        AutomationProperties.SetName(go, "Send");
        var attach = Forms.Button("+", "secondary", AttachAsync, ButtonSize.Small);
        AutomationProperties.SetName(attach, "Attach files");
        // Go and attach are docked first, so LastChildFill gives the remaining width to the model
        // chips.
        var bottom = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(go, Dock.Right);
        DockPanel.SetDock(attach, Dock.Left);
        bottom.Children.Add(go);
        bottom.Children.Add(attach);
        bottom.Children.Add(chips);
        var body = Forms.Stack(6, menu, help, files, prompt, error, bottom);
        var frame = new Border { Child = body };
        frame.Classes.Add("composer");
        // Drops are accepted anywhere on the composer frame.
        DragDrop.SetAllowDrop(frame, true);
        frame.AddHandler(DragDrop.DropEvent, OnDropAsync);
        Content = frame;
    }

    /// <summary>What the composer shows for the selected session.</summary>
    public sealed record Shown(
        Guid? SessionId,
        string Draft,
        bool Working,
        ShownList<string> Files,
        string? Help,
        string? Error);

    /// <summary>
    /// A change from any of these three sources triggers a fresh read.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new(sessions.ConversationChanges.SubscribeChangesAsync),
        new(sessions.NavigationChanges.SubscribeChangesAsync),
        new(views.SubscribeChangesAsync),
    ];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Updates active as a side effect, so handlers act on the session that was just read.
        active = sessions.Selected;
        var view = views.For(active?.Id);
        // File names list staged attachments first, then prepared ones; a prepared file without a
        // name shows as "attachment".
        return Task.FromResult(new Shown(
            active?.Id,
            view.Draft,
            active?.Busy == true,
            new ShownList<string>([.. view.Attachments.Select(file => file.Name), .. view.PreparedAttachments.Select(file => file.FileName ?? "attachment")]),
            view.CommandHelp,
            view.AttachError));
    }

    protected override void Render(Shown? previous, Shown current)
    {
        // The whole composer is disabled while no session is selected.
        IsEnabled = current.SessionId is not null;
        // The box keeps the caret while the user types; only a draft changed elsewhere (another
        // session, a send, a restored failure) replaces its text.
        if (prompt.Text != current.Draft)
        {
            syncing = true;
            prompt.Text = current.Draft;
            prompt.CaretIndex = current.Draft.Length;
            syncing = false;
        }
        // The menu is refreshed only when the selection moves to another session, so ordinary
        // typing does not re-show it here.
        if (active is { } session && previous?.SessionId != current.SessionId)
            menu.Show(session, current.Draft);
        // The button becomes Stop only while the session is busy and the draft is empty; typing
        // any character turns it back into Send.
        go.Classes.Set("stop", current.Working && current.Draft.Length == 0);
        AutomationProperties.SetName(go, current.Working && current.Draft.Length == 0 ? "Stop" : "Send");
        // File chips are rebuilt from scratch on every render.
        files.Children.Clear();
        foreach (var name in current.Files) files.Children.Add(Forms.Text(name, "chip"));
        files.IsVisible = current.Files.Count > 0;
        help.Text = current.Help;
        help.IsVisible = current.Help is not null;
        error.Text = current.Error;
        error.IsVisible = current.Error is not null;
    }

    private void DraftEdited()
    {
        // Skips edits that Render made itself, and edits made while no session is selected.
        if (syncing || active is not { } session) return;
        // The old draft is read before SetDraft overwrites it, so the menu sees both sides of the
        // change.
        var before = views.For(session.Id).Draft;
        var after = prompt.Text ?? string.Empty;
        views.SetDraft(session.Id, after);
        menu.DraftChanged(session, before, after);
    }

    private void OnPromptKeyDown(object? sender, KeyEventArgs e)
    {
        // Shift+Enter and every other key fall through to the TextBox.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
        // Marking the event handled keeps the TextBox from inserting a newline.
        e.Handled = true;
        // The task is not awaited; SubmitAsync catches send failures other than cancellation
        // itself.
        _ = SubmitAsync();
    }

    /// <summary>
    /// Uses the same rule as the Stop look, but reads the live box text instead of the snapshot.
    /// </summary>
    private Task SendOrStopAsync() =>
        active is { Busy: true } session && (prompt.Text ?? string.Empty).Length == 0
            ? sessionCommands.StopAsync(session.Id)
            : SubmitAsync();

    /// <summary>Runs the draft as a command or sends it as a prompt.</summary>
    internal async Task SubmitAsync()
    {
        if (active is not { } session) return;
        var id = session.Id;
        var view = views.For(id);
        // Trimming means a draft like "  /new " is still treated as a command.
        var text = view.Draft.Trim();
        // Does nothing only when the draft and both file lists are all empty; files alone are
        // enough to send.
        if (text.Length == 0 && view.Attachments.IsEmpty && view.PreparedAttachments.IsEmpty) return;
        if (text.StartsWith('/'))
        {
            // The draft is cleared only when the command ran, so an unknown command stays in the
            // box to be corrected.
            if (await CommandAsync(session, text)) views.SetDraft(id, string.Empty);
            return;
        }
        try
        {
            await views.SendAsync(sessionCommands, id, shell.Get<CoreSettings>().ReadAttachmentsFolderAsync());
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // The draft and files are back in the box; the reason shows under it.
            views.Refused(id, failure.Message);
        }
    }

    /// <summary>True when the draft was a command that ran; false leaves it in the box.</summary>
    private async Task<bool> CommandAsync(ConversationSnapshot session, string text)
    {
        var id = session.Id;
        // Drops the slash and trims, so "/ clear all" becomes "clear all".
        var name = text[1..].Trim();
        if (ComposerNamespaces.IsBuiltIn(name))
        {
            // Lower-casing lets "/Export" match "export".
            switch (name.ToLowerInvariant())
            {
                case "new": await commands.NewInProjectAsync(session.Session.ProjectId); break;
                case "compact": await commands.CompactAsync(); break;
                case "export": await commands.ExportAsync(); break;
                case "archive": await sessionCommands.ArchiveSessionAsync(id); break;
                case "clear": await sessionCommands.ClearQueueAsync(id); break;
                case "clear all":
                    // A refused or unfinished clear says why in the conversation.
                    if ((await sessionCommands.ClearSessionAsync(id)).Unfinished is { } unfinished) views.Said(id, unfinished);
                    break;
                // A built-in name without a case of its own, such as help, posts one line per
                // built-in command followed by one line per plugin namespace.
                default:
                    views.Said(id, string.Join('\n', ComposerNamespaces.BuiltIn.Select(command => $"/{command.Name}  {command.Description}")
                        .Concat(sources.List().Select(source => $"/{source.NamespaceId}  {source.DisplayName}"))));
                    break;
            }
            // Every built-in counts as run, so the draft is cleared even after the help listing.
            return true;
        }
        // A plugin namespace decides through the menu whether its command ran and the draft may be
        // cleared.
        if (ComposerCommandLine.Parse(text) is { } line && sources.Find(line.Namespace) is { } source)
            return await menu.InvokeAsync(id, line, source, text);
        // Only the first word is quoted; for example "/foo bar" reports "/foo is not a command".
        views.Said(id, $"{text.Split(' ')[0]} is not a command. Type /help for the list.");
        return false;
    }

    private async Task AttachAsync()
    {
        if (active is not { } session) return;
        // Each picked file is read on its own, so one unreadable file is reported and the rest are
        // still attached.
        foreach (var path in await picker.PickFilesAsync("Attach files"))
        {
            try { views.Attach(session.Id, await AttachmentReader.ReadAsync(path)); }
            catch (Exception failure) when (failure is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                views.Refused(session.Id, failure.Message);
            }
        }
    }

    private async void OnDropAsync(object? sender, DragEventArgs e)
    {
        // Marked handled before the await, because routing finishes synchronously and the await
        // would come too late.
        e.Handled = true;
        await DropAsync(e.DataTransfer);
    }

    /// <summary>Attaches dropped files to the selected session (a drop here or anywhere on the conversation column).</summary>
    internal async Task DropAsync(IDataTransfer data)
    {
        // A drop that carries no files is ignored.
        if (data.TryGetFiles() is not { } items) return;
        // A notice from the drop is shown only while a session is selected.
        if (drops.Dropped(await DroppedFile.FromAsync(items)) is { } notice && active is { } session)
            views.Refused(session.Id, notice);
    }
}
