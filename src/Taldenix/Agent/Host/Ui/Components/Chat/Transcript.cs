using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Links;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Spinner = Taldenix.Agent.Common.UI.Controls.Spinner;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>The center of the window: the conversation itself.
/// One mounted pane per open conversation, the panes side by side under the window rather than rebuilt on the selection: switching shows the pane already built, as it stood.</summary>
public sealed class Transcript : Watching<Transcript.Shown>
{
    private readonly ISessionsView sessions;
    private readonly ISessionCommands commands;
    private readonly Taldenix.Agent.Host.Ui.Shell.ConversationViews views;
    private readonly Func<PluginContext> plugin;
    private readonly NotificationRouter notifications;
    private readonly IFilePicker picker;
    private readonly WorkspaceFileIndexes indexes;
    private readonly TranscriptFileLinks fileLinks;
    private readonly CompositionTarget target;
    private readonly CompositionTarget opening;
    private readonly TimeProvider clock;
    private ITimer? openingClock;
    private long openingSince;
    private readonly Grid host = new();
    private readonly TranscriptPanes panes = new();
    private readonly TextBlock empty = Forms.Text("Ask something to begin.", "empty", "centred");
    private readonly TextBlock openingTime = Forms.Text(string.Empty, "session-opening-time");
    private readonly Dictionary<Guid, string> refusals = [];
    private readonly HashSet<Guid> loadingOlder = [];
    private ConversationSnapshot? session;
    private Guid? releasing;
    private (Guid Session, string Text)? editing;
    private IDisposable? initialization;

    public Transcript(
        ISessionsView sessions,
        ISessionCommands commands,
        Taldenix.Agent.Host.Ui.Shell.ConversationViews views,
        Func<PluginContext> plugin,
        NotificationRouter notifications,
        IFilePicker picker,
        SurfaceMount mount,
        WorkspaceFileIndexes indexes,
        TranscriptFileLinks fileLinks,
        TimeProvider clock)
    {
        this.clock = clock;
        this.indexes = indexes;
        this.fileLinks = fileLinks;
        this.sessions = sessions;
        this.commands = commands;
        this.views = views;
        this.plugin = plugin;
        this.notifications = notifications;
        this.picker = picker;
        initialization = mount.BeginInitialization();
        empty.VerticalAlignment = VerticalAlignment.Top;
        opening = new CompositionTarget
        {
            TargetName = "session-opening",
            IsVisible = false,
            Content = new StackPanel { Children = { new Spinner(22), openingTime }, Classes = { "session-opening" } }
        };
        opening.Classes.Add("session-opening");
        target = new CompositionTarget
        {
            TargetName = "transcript",
            Content = new Grid { Children = { host, empty, opening } }
        };
        target.Classes.Add("transcript");
        Content = target;
        Classes.Add("transcript-pane");
    }

    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new(sessions.ConversationChanges.SubscribeChangesAsync),
        new(sessions.NavigationChanges.SubscribeChangesAsync),
        new(views.SubscribeChangesAsync),
    ];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        views.Reconcile(sessions);
        // The selection is written to the field here so LoadOlderAsync and ReleaseOlderAsync can
        // compare a pane's conversation against what was last read.
        var current = session = sessions.Selected is { } selected ? views.Present(selected) : null;
        // Placed on every read so a parked edit reaches its composer as soon as the selection
        // moves off the forked conversation.
        PlaceEdit();
        // A refusal leaves with the prompt it refused, and with the conversation whose prompts it was read against.
        var waiting = current?.WaitingPrompts ?? [];
        // Materialised with ToArray because removing from the dictionary while enumerating its
        // keys would throw.
        foreach (var refused in refusals.Keys.Where(id => waiting.All(prompt => prompt.PromptId != id)).ToArray())
        {
            refusals.Remove(refused);
        }
        var navigation = sessions.Navigation;
        // A sorted set gives the same order on every read, so Render's comparison of Open changes
        // only when membership changes.
        var open = new SortedSet<Guid>(navigation.Projects.SelectMany(project => project.Rows).Select(row => row.Id));
        if (current is not null)
        {
            open.Add(current.Id);
        }
        // A session counts as opening only while it is not already the one shown; once it is
        // selected and read, the indicator stops.
        var opening = navigation.OpeningSessionId is { } id && id != current?.Id ? id : default(Guid?);
        return Task.FromResult(new Shown(
            ShellScope.Selected(sessions),
            current,
            new ShownList<Guid>(open),
            new ShownList<(Guid, string)>([.. refusals.OrderBy(refusal => refusal.Key).Select(refusal => (refusal.Key, refusal.Value))]),
            new ShownList<Guid>([.. loadingOlder.Order()]),
            opening));
    }

    protected override void Render(Shown? previous, Shown current)
    {
        target.Scope = current.Scope;
        // The opening clock restarts only when the opening session changes, so reads that repeat
        // the same id do not reset the elapsed seconds.
        if (previous?.Opening != current.Opening)
        {
            StartOpening(current.Opening);
        }
        var openingOpen = opening.IsVisible;
        var shown = current.Session;
        // A pane whose prompt waits for an answer is not "empty".
        var waiting = shown?.WaitingPrompts ?? [];
        // The opening indicator takes precedence over the empty text and the panes.
        empty.IsVisible = !openingOpen && (shown is null || !shown.Busy && shown.Messages.Count == 0 && shown.Streaming.Length == 0 && shown.Reasoning.Length == 0 && waiting.Count == 0);
        // Mounts change when the open conversations change, never because text streamed into the open one.
        if (previous?.Open != current.Open)
        {
            panes.Keep(host, current.Open.ToHashSet());
        }
        // The host is hidden while the opening indicator shows, even when a conversation is
        // selected.
        host.IsVisible = shown is not null && !openingOpen;
        if (shown is null)
        {
            // With nothing selected the mount is still released, so initialization never waits on
            // a selection.
            ReleaseMount();
            return;
        }
        // Selecting a mounted conversation shows its pane as it stood; anywhere else a pane is made for it.
        var pane = panes.Show(host, shown.Id, shown.HistoryStart, () => Make(shown));
        // The disclosure shows only while this conversation still has older turns and a load is in
        // flight for it.
        pane.LoadingOlder = shown.HasOlderMessages && current.LoadingOlder.Contains(shown.Id);
        var owner = new ConversationOwner(shown.Id);
        pane.List.Show(
            [.. shown.Messages.Select(message => TranscriptPresentation.FromLive(message.ToLive(), (holder, preview) => new RetainedPreviewImage(owner, holder, preview)))],
            shown.Reasoning,
            shown.Busy,
            shown.MessageOffset,
            shown.Streaming,
            shown.Progress,
            shown.ActiveResponseId,
            [.. waiting.Select(prompt => AttachmentPreviewOwner.Waiting(prompt, owner))],
            refusals,
            shown.CanSteer,
            shown.CanSteerAttachments);
        pane.Working = shown.Busy;
        pane.Place();
        pane.Scroll.Shown(shown.MessageOffset, shown.Messages.Count);
        // The mount is done once the selected conversation has been read and shown.
        ReleaseMount();
        // A pane that follows the bottom catches up to everything that arrived while it was out of sight.
        if (pane.Scroll.Following)
        {
            pane.Scroll.Release();
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        openingClock?.Dispose();
        openingClock = null;
        ReleaseMount();
        // Keeping an empty set unmounts every pane when the view leaves the tree.
        panes.Keep(host, new HashSet<Guid>());
    }

    private (TranscriptPane Made, Task<IAsyncDisposable> ShownScope) Make(ConversationSnapshot shown)
    {
        var id = shown.Id;
        var finder = indexes.CreateFinder();
        // The index scope is acquired per pane, owned by the conversation, and handed back with
        // the pane, which takes care of releasing it.
        var shownScope = indexes.AcquireAsync(new ConversationOwner(id), finder.Use).AsTask();
        var owner = new ConversationOwner(id);
        var plugin = AttachmentPreviewOwner.Context(this.plugin(), notifications, picker, commands, owner, finder, fileLinks);
        // Declared first so the release callback can reach the pane's scroll after construction;
        // it runs only once made is set.
        TranscriptPane? made = null;
        made = new TranscriptPane(id, plugin, new TranscriptActions(
            Edit: async turn => await EditAsync(id, turn),
            Steer: async prompt => await SteerAsync(id, prompt),
            Remove: async prompt => await RemoveAsync(id, prompt),
            BeginEdit: async prompt =>
            {
                var start = await commands.BeginQueuedEditAsync(id, prompt);
                return new QueueBegin((QueueBeginStatus)start.Status, start.EditId);
            },
            SaveEdit: async (prompt, handle, text, kept) => (QueueSaveStatus)await commands.SaveQueuedEditAsync(id, prompt, (Guid)handle, text, kept),
            CancelEdit: (prompt, handle) => commands.CancelQueuedEditAsync(id, prompt, (Guid)handle)),
            views.For(id).Anchor,
            // Scrolling is recorded against the conversation the pane holds, never whichever one is selected.
            anchor => views.Scrolled(id, anchor),
            token => LoadOlderAsync(id, token),
            () => ReleaseOlderAsync(id, made!.Scroll));
        AttachmentPreviewOwner.RouteLinks(made, plugin);
        return (made, shownScope);
    }

    private void StartOpening(Guid? id)
    {
        // Any earlier timer is dropped first so two sessions never tick into the same label.
        openingClock?.Dispose();
        openingClock = null;
        opening.IsVisible = false;
        if (id is null)
        {
            return;
        }
        openingSince = clock.GetTimestamp();
        ITimer? timer = null;
        // The first tick comes after one second, so a session that opens quickly never shows the
        // indicator.
        timer = clock.CreateTimer(_ => Dispatcher.UIThread.Post(() =>
        {
            // A tick posted from a timer already replaced or disposed is ignored: only the current
            // timer may show the indicator.
            if (openingClock == timer)
            {
                ShowOpening();
            }
        }), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        openingClock = timer;
    }

    private void ShowOpening()
    {
        // The label updates on every tick; the visibility switch below happens only on the first.
        openingTime.Text = $"Opening this session… {(int)clock.GetElapsedTime(openingSince).TotalSeconds} s";
        if (opening.IsVisible)
        {
            return;
        }
        opening.IsVisible = true;
        host.IsVisible = false;
        empty.IsVisible = false;
    }

    private void ReleaseMount()
    {
        // Disposing is idempotent here: the field is cleared, so later calls do nothing.
        initialization?.Dispose();
        initialization = null;
    }
    /// <summary>Loads the page of earlier turns above the window of the conversation in view. Single-flight per conversation. A failure is logged and reported as a notification. Returns whether any turns were added.</summary>
    private async Task<bool> LoadOlderAsync(Guid id, CancellationToken cancellationToken)
    {
        // Single-flight: the HashSet add fails while a load for this conversation is still
        // running, and a pane that is no longer the one in view, or has no older turns, gets false
        // without a request.
        var shown = session is { Id: var inView } at && inView == id && at.HasOlderMessages && loadingOlder.Add(id) ? at : null;
        if (shown is null)
        {
            return false;
        }
        // Refresh before the await so the loading disclosure appears while the request runs.
        Refresh();
        try
        {
            var added = await commands.LoadOlderMessagesAsync(id, cancellationToken);
            // A load that added nothing is logged with how many stored turns came before the window.
            if (added == 0)
            {
                Serilog.Log.Information(
                    "Loading older turns of session {SessionId} added none while {Before} stored turns come before its window",
                    id,
                    shown.MessageOffset);
            }
            return added > 0;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Serilog.Log.Error(exception, "Could not load older turns of session {SessionId} into the transcript", id);
            await notifications.NotifyAsync(new ToastNotification("Earlier turns", "Earlier turns could not be loaded. Loading failed " + ExceptionLogText.Cause(exception), ToastLevel.Error), CancellationToken.None);
            return false;
        }
        finally
        {
            loadingOlder.Remove(id);
            // The loading disclosure clears whatever the outcome.
            Refresh();
        }
    }

    /// <summary>Tells the host a conversation no longer needs the turns held above its newest page. Single-flight. Failure is logged rather than surfaced.</summary>
    private async Task ReleaseOlderAsync(Guid id, TranscriptScroll scroll)
    {
        // Only a conversation longer than one page holds turns to release, and only when the scroll fills from the newest page.
        if (session is { Id: var inView, Messages.Count: > 50 } at && inView == id && releasing is null && scroll.FillsFrom(at.MessageOffset + at.Messages.Count - 50))
        {
            releasing = id;
            try
            {
                await commands.ReleaseOlderMessagesAsync(id);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Serilog.Log.Error(exception, "Could not release older turns of session {SessionId} from the transcript", id);
            }
            finally
            {
                // Cleared in finally so a failed release does not block every later one.
                releasing = null;
            }
        }
    }

    private async Task SteerAsync(Guid id, Guid promptId)
    {
        var result = await commands.SteerAsync(id, promptId);
        var refusal = RefusalFor(result);
        // The refusal is stored per prompt and removed in ReadAsync once that prompt leaves the
        // waiting queue.
        if (refusal is not null)
        {
            refusals[promptId] = refusal;
        }
        else
        {
            // A steer that was not refused clears any earlier refusal of this prompt.
            refusals.Remove(promptId);
        }
        Refresh();
    }

    /// <summary>
    /// Accepted and Transferred give no refusal; every other status yields text shown against the
    /// prompt. An unknown status falls back to the diagnostic, or a generic reason when none is
    /// given.
    /// </summary>
    internal static string? RefusalFor(SteerResult result) => result.Status switch
    {
        SteerStatus.Accepted or SteerStatus.Transferred => null,
        // The request went out, but the agent did not confirm it took it.
        SteerStatus.NotAcknowledged => "Sent, but the agent did not confirm it received this prompt.",
        SteerStatus.NoActiveTurn => "Not steered: no turn is running. It waits for the next turn.",
        SteerStatus.TurnRejected => "Not steered: a turn has already taken this prompt.",
        _ => "Not steered: " + (result.Diagnostic ?? "the agent cannot take it mid-turn.") + " It waits for the next turn.",
    };

    private Task RemoveAsync(Guid id, Guid promptId) => commands.RemovePromptAsync(id, promptId);

    private async Task EditAsync(Guid id, Guid turnId)
    {
        // Null means no fork was made, so nothing is parked.
        var text = await commands.ForkForEditAsync(id, turnId);
        if (text is not null)
        {
            editing = (id, text);
            PlaceEdit();
        }
    }

    /// <summary>Hands the parked text to the selected conversation's composer once the selection has moved off the conversation it was forked from, clearing the order once it has arrived.</summary>
    private void PlaceEdit()
    {
        // Waits while the forked conversation is still selected; the text goes to whichever
        // conversation is selected next.
        if (editing is not ({ } conversation, { } text) || sessions.Selected is not { } selected || selected.Id == conversation)
        {
            return;
        }
        // Cleared before the draft is set so the text is handed over only once.
        editing = null;
        views.SetDraft(selected.Id, text);
    }

    public sealed record Shown(SurfaceScopeContext Scope, ConversationSnapshot? Session, ShownList<Guid> Open, ShownList<(Guid Session, string Reason)> Refusals, ShownList<Guid> LoadingOlder, Guid? Opening);
}
