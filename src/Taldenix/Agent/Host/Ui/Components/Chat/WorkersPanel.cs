/*
 * Lists the selected parent session's background workers in Active and Done groups, lets the user
 * stop a running one, and opens one worker's conversation read-only in place of the list.
 * ReadAsync reads the worker list for the selected parent and, when a worker is open, its newest
 * transcript window. Read packs that into a Shown snapshot, which Render draws onto either the
 * list or the opened view. The selected parent, opened worker, list scroll and per-worker scroll
 * anchors live in views.State.Workers. readEpoch and the reads token source outdate reads started
 * before a parent switch, an Open or a Back, and IsCurrent checks each result before it is stored.
 * A one-second timer rewrites only the active-time cells, and older history loads when a
 * transcript nears its top.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Host.Ui.Components.Links;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using StackPanel = Avalonia.Controls.StackPanel;
using TextBlock = Avalonia.Controls.TextBlock;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// The selected parent session's background workers, handed work, a stop control, and a read-only
/// view of one worker's own conversation, outside the live document.
/// </summary>
public sealed class WorkersPanel : Watching<WorkersPanel.Shown>
{
    /// <summary>
    /// Everything Render draws, built by Read; WindowChanges counts updates to the mutable
    /// transcript windows, so a snapshot compares unequal after a window changed even when every
    /// other field matches.
    /// </summary>
    public sealed record Shown(
        Guid? Parent,
        Guid? Worker,
        bool Available,
        ShownList<WorkerRow> Rows,
        string? Error,
        bool Unavailable,
        WorkerViewSnapshot? Observation,
        int WindowChanges,
        bool LoadingOlder,
        // The opened worker's name, shown beside Back.
        string OpenedName,
        ShownList<Guid> Open);

    /// <summary>One rendered worker row; <see cref="StopEnabled"/> is false while its stop is in flight.</summary>
    public sealed record WorkerRow(
        Guid Id,
        string Name,
        string Task,
        string ModelId,
        string ConnectionId,
        string Effort,
        string State,
        string StateTip,
        bool Archived,
        bool Stoppable,
        bool StopEnabled);

    /// <summary>
    /// Builds both views once: the list pane and the opened view. Both sit in one grid cell, and
    /// Render switches which one is visible.
    /// </summary>
    public WorkersPanel(
        ISessionCommands previews, ICoreSessions commands, ISessionsView sessions, ISessionEvents events,
        ConversationViews views, Func<PluginContext> plugin, NotificationRouter notifications,
        IFilePicker picker, TimeProvider clock, WorkspaceFileIndexes indexes, TranscriptFileLinks fileLinks)
    {
        this.indexes = indexes;
        this.fileLinks = fileLinks;
        this.previews = previews;
        this.commands = commands;
        this.sessions = sessions;
        this.events = events;
        this.views = views;
        this.plugin = plugin;
        this.notifications = notifications;
        this.picker = picker;
        this.clock = clock;
        // Rows split by Archived: unarchived workers go to Active, archived ones to Done.
        active = new WorkerGroup(this, "Active", "Active workers");
        done = new WorkerGroup(this, "Done", "Done workers");
        var list = Forms.Stack(
            0, listEmpty,
            active.Section,
            done.Section);
        listPane.Content = Forms.Stack(
            0,
            listError,
            list);
        // Back returns to the list and restores the scroll position recorded when the worker was
        // opened.
        var back = PanelParts.TextButton(
            "‹ Back", "secondary", () =>
            {
                Back();
                return Task.CompletedTask;
            });
        back.Margin = new(0, 0, 8, 0);
        DockPanel.SetDock(back, Dock.Left);
        // LastChildFill lets the name take the room left after Back and the state text.
        var barRow = new DockPanel { LastChildFill = true };
        barRow.Children.Add(back);
        barRow.Children.Add(openedState);
        barRow.Children.Add(openedName);
        var bar = PanelParts.Bar(barRow);
        // Collapsed like an inspected tool call, so the conversation opens on the transcript itself.
        var details = PanelParts.CollapsibleSection("Task and workspace", facts, false, false, out _);
        details.Classes.Add("worker-details");
        heading = Forms.Stack(6, details, gap);
        panesHost.Classes.Add("transcript");
        panesHost.Classes.Add("worker-transcript");
        // Top-docked children stack in the order added, so errors and the bar sit above the notes
        // and details; panesHost, added last, fills the remaining space.
        foreach (var above in new Control[] { openedError, bar, unavailableNote, loadingNote, heading, noMessages })
        {
            DockPanel.SetDock(above, Dock.Top);
            opened.Children.Add(above);
        }
        opened.Children.Add(panesHost);
        var host = new Grid();
        host.Children.Add(listPane);
        host.Children.Add(opened);
        Content = host;
        // One place writes every worker's elapsed time while any row runs and is observed, so the
        // once-a-second count never re-enters the refresh that reads it back.
        ticking.Tick += (_, _) =>
        {
            // Runs only while the list is showing (no worker open) and at least one row still
            // accrues time; otherwise the tick does nothing.
            if (rows.Any(row => row.ActiveTimeAccruing) && views.State.Workers.WorkerId == null)
            {
                ShowTimes();
            }
        };
        Classes.Add("workers-panel");
        AutomationProperties.SetName(this, "Workers");
    }

    /// <summary>
    /// Change sources for this panel: navigation, completed session states, and the local Changes
    /// signal that worker events send.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new(sessions.NavigationChanges.SubscribeChangesAsync),
        new(events.CompleteStates.SubscribeChangesAsync),
        new(changes.SubscribeChangesAsync),
    ];

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Fresh (after `OnDetachedFromVisualTree` cancelled it) so a reattach runs again rather than
        // reading during a cancelled token.
        lifetime = new();
        // Worker events are turned into a Send on the local signal, so they reach the panel
        // through the same path as the other change sources in Owners.
        Own(await events.SubscribeWorkersAsync(
            (_, _) =>
            {
                changes.Send();
                return ValueTask.CompletedTask;
            },
            cancellationToken));
        // Leaving the parent cancels the reads in flight for it.
        Own(await sessions.NavigationChanges.SubscribeChangesAsync(_ =>
        {
            // Only cancels here; the cancelled source stays in place until ReadAsync sees the new
            // parent and ResetReads replaces it.
            if (sessions.Navigation.SelectedSessionId != views.State.Workers.ParentId)
            {
                lock (readsGate) { reads.Cancel(); }
            }
            return ValueTask.CompletedTask;
        }, cancellationToken));
        // The timer starts on each initialize and stops on detach.
        ticking.Start();
    }

    /// <summary>
    /// Detaching invalidates everything in flight: the epoch bump outdates pending results, and the
    /// lifetime and reads tokens are cancelled. Keeping an empty set releases every pane, and
    /// clearing windows makes a later open read from scratch.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        readEpoch++;
        ticking.Stop();
        lifetime.Cancel();
        // InitializeAsync creates a new lifetime on reattach, so the disposed one is never reused.
        lifetime.Dispose();
        lock (readsGate) { reads.Cancel(); }
        panes.Keep(panesHost, new HashSet<Guid>());
        windows.Clear();
    }

    protected override async Task<Shown?> ReadAsync(CancellationToken cancellationToken)
    {
        // Each read takes a new epoch, so any older read still awaiting fails IsCurrent and drops
        // its result.
        var epoch = readEpoch + 1;
        readEpoch = epoch;
        var parent = sessions.Navigation.SelectedSessionId;
        // A different selected parent resets the view: no opened worker, list scroll back to zero,
        // rows emptied, and the name and unavailable flag cleared.
        if (views.State.Workers.ParentId != parent)
        {
            // Cancels a worker read started for the previous parent rather than waiting for its return.
            ResetReads();
            views.Update(state => state with
            {
                Workers = state.Workers with { ParentId = parent, WorkerId = null, ListScroll = 0 }
            });
            unavailable = false;
            openedNameText = string.Empty;
            rows = [];
            // A parent switch puts the recorded scroll back once.
            restoreList = true;
        }
        // With no parent selected or sessions unavailable, nothing is read and the snapshot
        // carries the current rows, which are empty right after a parent switch.
        if (sessions.IsAvailable && parent is not null)
        {
            await ReadWorkersAsync(epoch, parent.Value, cancellationToken);
        }
        return Read();
    }

    private Shown Read()
    {
        var workers = views.State.Workers;
        // Ids of every session row across projects, plus the open worker; Render keeps panes only
        // for these ids. A SortedSet gives a stable order, so equal scopes compare equal between
        // snapshots.
        var scoped = new SortedSet<Guid>(sessions.Navigation.Projects.SelectMany(project => project.Rows).Select(row => row.Id));
        if (workers.WorkerId is { } open)
        {
            scoped.Add(open);
        }
        // A worker opened but not yet read has no window, so Observation stays null and
        // RenderOpened shows the loading note.
        var window = workers.WorkerId is { } key ? windows.GetValueOrDefault(key) : null;
        return new(
            workers.ParentId,
            workers.WorkerId,
            sessions.IsAvailable,
            new(rows.Select(RowOf)),
            error,
            unavailable,
            window?.Current,
            windowChanges,
            loadingOlder,
            openedNameText,
            new(scoped));
    }

    /// <summary>
    /// Turns a list row into display values. State shows "Waiting for answer" while a question is
    /// held, otherwise the status name. The tip prefers the worker's own diagnostic over its
    /// workspace's. Stop shows for Running or Stopping workers and is disabled while sessions are
    /// unavailable or this worker's stop is pending.
    /// </summary>
    private WorkerRow RowOf(WorkerListViewRow row)
    {
        var worker = row.Worker;
        return new(
            worker.Id,
            worker.Name,
            worker.Task,
            worker.Model.Route.ModelId,
            worker.Model.Route.ConnectionId,
            Effort(worker),
            row.QuestionHeld ? "Waiting for answer" : worker.Status.ToString(),
            worker.Diagnostic ?? worker.Workspace.Diagnostic,
            worker.Archived,
            worker.Status is SessionStatus.Running or SessionStatus.Stopping,
            sessions.IsAvailable && !stopping.Contains(worker.Id));
    }

    /// <summary>
    /// The opened worker is captured up front, so IsCurrent rejects the result if the user opened
    /// or closed a worker while the read was awaiting.
    /// </summary>
    private async Task ReadWorkersAsync(long epoch, Guid parent, CancellationToken cancellationToken)
    {
        var workerId = views.State.Workers.WorkerId;
        using var operation = ReadOperation(cancellationToken);
        try
        {
            var listing = await commands.ReadWorkerListViewAsync(parent, operation.Token);
            // A stale list is discarded entirely; rows and the time base stay as the last current
            // read left them.
            if (!IsCurrent(epoch, parent, workerId))
            {
                return;
            }
            rows = listing.Rows;
            // Base for accruing time: ActiveTime adds the time elapsed since this read to each
            // running worker's recorded total.
            observedTimestamp = clock.GetTimestamp();
            if (workerId is not { } opened)
            {
                return;
            }
            // An opened worker that has left the list is marked unavailable without reading its
            // view.
            if (rows.All(row => row.Worker.Id != opened))
            {
                unavailable = true;
                return;
            }
            try
            {
                // Reads the newest page of the worker's transcript.
                var observation = await commands.ReadWorkerViewAsync(
                    opened, new() { NewestFirst = true }, operation.Token);
                // Also rejects an observation whose worker belongs to another parent.
                if (!IsCurrent(epoch, parent, workerId) || observation.Worker.OriginatingSessionId != parent)
                {
                    return;
                }
                // A window is created on a worker's first successful read and kept across Back and
                // reopen until detach.
                if (!windows.TryGetValue(opened, out var present))
                {
                    windows[opened] = present = new();
                }
                // windowChanges rises only when ApplyLatest reports a change, so an identical page
                // does not alter the snapshot.
                if (present.ApplyLatest(observation))
                {
                    windowChanges++;
                }
                openedNameText = observation.Worker.Name;
                unavailable = false;
            }
            catch (KeyNotFoundException) when (IsCurrent(epoch, parent, workerId))
            {
                // A worker removed after the list read.
                unavailable = true;
            }
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Decides which of the two views shows and redraws only that one.
    /// </summary>
    protected override void Render(Shown? previous, Shown current)
    {
        // Panes of workers no longer in scope let go of their file index.
        if (previous?.Open != current.Open)
        {
            // Runs only when the scope set changed; panes for ids outside it are dropped.
            panes.Keep(panesHost, current.Open.ToHashSet());
        }
        // The list and one opened worker share the host; only one of them shows.
        listPane.IsVisible = current.Worker is null;
        opened.IsVisible = current.Worker is not null;
        if (current.Worker is { } workerId)
        {
            RenderOpened(workerId, current);
        }
        else
        {
            RenderList(current);
        }
    }

    /// <summary>
    /// The empty note picks its text in order: no parent gives the selection prompt, a parent with
    /// zero rows gives the no-workers note, and otherwise the note hides.
    /// </summary>
    private void RenderList(Shown current)
    {
        Error(listError, current.Error);
        var text = current.Parent is null
            ? "Select a parent session to view its workers."
            : current.Rows.Count == 0 ? "This session has no workers." : null;
        listEmpty.IsVisible = text is not null;
        listEmpty.Text = text;
        // Each group receives only its own rows; an empty group hides itself.
        active.Show([.. current.Rows.Where(row => !row.Archived)]);
        done.Show([.. current.Rows.Where(row => row.Archived)]);
        // Time cells are written right after the rows exist, so a new row shows its time without
        // waiting for a timer tick.
        ShowTimes();
        if (restoreList)
        {
            restoreList = false;
            var position = views.State.Workers.ListScroll;
            // Posted at Loaded priority so the offset applies after the new rows are laid out,
            // when the scroll extent can hold the recorded position.
            Dispatcher.UIThread.Post(() => listPane.Offset = listPane.Offset.WithY(position), DispatcherPriority.Loaded);
        }
    }

    private void RenderOpened(Guid workerId, Shown current)
    {
        Error(openedError, current.Error);
        openedName.Text = current.OpenedName;
        // The state text comes from the list row, not the observation; it is empty when the worker
        // is missing from the current rows.
        openedState.Text = current.Rows.FirstOrDefault(row => row.Id == workerId)?.State;
        var window = windows.GetValueOrDefault(workerId);
        // Ready needs a current observation and a window, and the worker must not be marked
        // unavailable. Until then only the bar, any error, and either the unavailable or the
        // loading note show.
        var ready = !current.Unavailable && current.Observation is not null && window is not null;
        unavailableNote.IsVisible = current.Unavailable;
        loadingNote.IsVisible = !current.Unavailable && !ready;
        heading.IsVisible = ready;
        panesHost.IsVisible = ready;
        if (!ready)
        {
            noMessages.IsVisible = false;
            return;
        }
        var observation = current.Observation!;
        ShowFacts(observation);
        gap.IsVisible = window!.HasGap;
        var live = observation.Live;
        // The empty note shows only when the window holds no messages and the worker is not busy,
        // since a busy worker may be streaming its first reply.
        noMessages.IsVisible = window.Messages.Count == 0 && live?.Busy != true;
        // Show reuses the worker's pane and calls Make only the first time this worker is shown.
        var pane = panes.Show(panesHost, workerId, 0, () => Make(workerId));
        pane.LoadingOlder = current.LoadingOlder;
        // Preview images in the transcript are retained under this worker's conversation owner.
        var owner = new ConversationOwner(workerId);
        pane.List.Show(
            [.. window.Messages.Select(message =>
                TranscriptPresentation.FromLive(message.ToLive(), (holder, preview) =>
                    new RetainedPreviewImage(owner, holder, preview)))],
            live?.Reasoning ?? string.Empty,
            live?.Busy == true,
            window.Offset,
            live?.Streaming ?? string.Empty,
            live?.Progress ?? string.Empty,
            live?.ActiveResponseId,
            [],
            new Dictionary<Guid, string>(),
            false,
            false);
        pane.Working = live?.Busy == true;
        pane.Place();
        // Passes the window offset and message count to the pane's scroll handling after placing
        // the list.
        pane.Scroll.Shown(window.Offset, window.Messages.Count);
    }

    /// <summary>
    /// Creates a worker's pane: starts acquiring the workspace file index without cancellation and
    /// returns that task beside the pane, so the pane set can release the index when it drops the
    /// pane. The pane gets read-only actions, the scroll anchor last stored for this worker, and
    /// callbacks that store new anchors and load older history.
    /// </summary>
    private (TranscriptPane Pane, Task<IAsyncDisposable> Index) Make(Guid workerId)
    {
        var finder = indexes.CreateFinder();
        var index = indexes.AcquireAsync(
            new ConversationOwner(workerId), finder.Use, CancellationToken.None).AsTask();
        var owner = new ConversationOwner(workerId);
        var context = AttachmentPreviewOwner.Context(plugin(), notifications, picker, previews, owner, finder, fileLinks);
        var pane = new TranscriptPane(workerId, context, ReadOnlyActions, views.State.Workers.Anchors.GetValueOrDefault(workerId),
            recorded => Scrolled(workerId, recorded),
            token => NearTopAsync(workerId, token),
            () => { });
        AttachmentPreviewOwner.RouteLinks(pane, context);
        return (pane, index);
    }

    /// <summary>A worker's transcript is read here, never edited or steered: its queue has nothing waiting for this view.</summary>
    private static readonly TranscriptActions ReadOnlyActions = new(
        _ => Task.CompletedTask, _ => Task.CompletedTask, _ => Task.CompletedTask,
        _ => Task.FromResult(new QueueBegin(QueueBeginStatus.NotWaiting, null)),
        (_, _, _, _) => Task.FromResult(QueueSaveStatus.NotWaiting),
        (_, _) => Task.CompletedTask);

    /// <summary>
    /// Builds the task-and-workspace facts from the observation. Six fixed lines come first;
    /// outcome, diagnostics and open questions follow only when present. Free text such as the
    /// task, the response and diagnostics is shown monospaced.
    /// </summary>
    private void ShowFacts(WorkerViewSnapshot observation)
    {
        var worker = observation.Worker;
        var lines = new List<(string Text, bool Monospaced)>(6)
        {
            ($"{worker.Status} · {(worker.Archived ? "Archived" : "Active")}", false),
            (worker.Task, true),
            ($"Model: {worker.Model.Route.ModelId} · Effort: {Effort(worker)}", false),
            ($"Connection: {worker.Model.Route.ConnectionId}", false),
            ($"Workspace: {worker.Workspace.IntendedPath}", false),
            ($"Acquisition: {worker.Workspace.Acquisition} · Cleanup: {worker.Workspace.Cleanup}", false),
        };
        if (worker.Outcome is { } outcome)
        {
            lines.Add(($"Outcome: {outcome.State}", false));
            lines.Add((outcome.Response, true));
        }
        if (worker.Diagnostic is { } diagnostic)
        {
            lines.Add((diagnostic, true));
        }
        // `Diagnostic` above carries the worker's own failure reason; a diagnostic recorded against its
        // workspace arrives separately.
        if (worker.Workspace.Diagnostic is { } workspaceDiagnostic)
        {
            lines.Add((workspaceDiagnostic, true));
        }
        foreach (var question in observation.Questions)
        {
            lines.Add(($"Open question {question.Id}", false));
            lines.Add((question.Text, true));
        }
        // Skips the clear/add rebuild when the visible facts are unchanged.
        var shown = new ShownList<(string Text, bool Monospaced)>(lines);
        // The child count check makes sure the facts are built at least once even when the list
        // equals what was recorded.
        if (shown.Equals(factsShown) && facts.Children.Count > 0)
        {
            return;
        }
        factsShown = shown;
        facts.Children.Clear();
        foreach (var (text, monospaced) in lines)
        {
            facts.Children.Add(monospaced
                ? Forms.Text(text, "code")
                : Forms.Text(text));
        }
    }

    /// <summary>
    /// A null text hides the line; any other text shows it.
    /// </summary>
    private static void Error(TextBlock line, string? text)
    {
        line.IsVisible = text is not null;
        line.Text = text;
    }

    /// Writes each row's active time into the row views already shown.
    private void ShowTimes()
    {
        // Looks in Active first, then Done; a row with no view yet is skipped.
        foreach (var row in rows)
        {
            if ((active.Find(row.Worker.Id) ?? done.Find(row.Worker.Id)) is { } view)
            {
                view.ShowTime(ActiveTime(row));
            }
        }
    }

    /// <summary>
    /// Cancel, dispose and replace happen under the same lock as ReadOperation, so no new read
    /// links to a disposed source.
    /// </summary>
    private void ResetReads()
    {
        lock (readsGate)
        {
            reads.Cancel();
            reads.Dispose();
            reads = new();
        }
    }

    /// <summary>
    /// A read stops when the caller cancels, the panel detaches, or ResetReads or a parent change
    /// cancels reads. Callers dispose the linked source with using.
    /// </summary>
    private CancellationTokenSource ReadOperation(CancellationToken cancellationToken)
    {
        lock (readsGate)
        {
            return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token, reads.Token);
        }
    }

    /// <summary>
    /// A result counts only if the panel is still attached, no newer read began, and both the
    /// selected parent and the opened worker match what they were when the read started.
    /// </summary>
    private bool IsCurrent(long epoch, Guid? parent, Guid? worker) =>
        !lifetime.IsCancellationRequested
        && epoch == readEpoch
        && sessions.Navigation.SelectedSessionId == parent
        && views.State.Workers.ParentId == parent
        && views.State.Workers.WorkerId == worker;

    /// <summary>
    /// Opens only a worker in the current rows whose originating session is the selected parent;
    /// any other id is ignored.
    /// </summary>
    private void Open(Guid workerId)
    {
        var worker = rows.FirstOrDefault(row => row.Worker.Id == workerId)?.Worker;
        if (worker is null || worker.OriginatingSessionId != sessions.Navigation.SelectedSessionId)
        {
            return;
        }
        // Remembers where the list is scrolled, so Back restores it instead of starting at the top.
        var position = listPane.Offset.Y;
        // Cancels the list read in flight so its result cannot land after the view has switched to
        // the worker.
        ResetReads();
        views.Update(state => state with
        {
            Workers = state.Workers with { WorkerId = worker.Id, ListScroll = position }
        });
        // The name from the list shows at once; the next worker read replaces it with the observed
        // name.
        openedNameText = worker.Name;
        error = null;
        unavailable = false;
        Refresh();
    }

    private void Back()
    {
        // Outdates the reads in flight for the worker no longer shown.
        readEpoch++;
        // Replaces the reads source so later reads are not linked to the cancelled one.
        ResetReads();
        views.Update(state => state with { Workers = state.Workers with { WorkerId = null } });
        unavailable = false;
        error = null;
        // The next list draw puts the recorded scroll back.
        restoreList = true;
        Refresh();
    }

    /// <summary>
    /// Stops a worker from the current rows for the current parent. Adding to stopping fails for a
    /// worker whose stop is already pending, so a repeated click returns at once.
    /// </summary>
    private async Task StopAsync(Guid workerId)
    {
        if (views.State.Workers.ParentId is not { } parent
            || rows.FirstOrDefault(row => row.Worker.Id == workerId)?.Worker is not { } worker
            || !stopping.Add(worker.Id))
        {
            return;
        }
        error = null;
        // Refreshes before the await so the row's Stop button shows disabled while the request
        // runs.
        Refresh();
        try
        {
            await commands.StopWorkerFromViewAsync(
                new(worker.Id, parent, worker.Revision), lifetime.Token);
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException)
        {
            // These two failures are shown as the panel error; the next Open or Back clears it.
            error = exception.Message;
        }
        finally
        {
            // The pending mark is removed on every path, so the button comes back even after a
            // failure.
            stopping.Remove(worker.Id);
        }
        Refresh();
    }

    private string ActiveTime(WorkerListViewRow row)
    {
        // Example: 1 h 2 min 3 s recorded, accruing, 10 s after the last list read gives 1:02:13.
        // Hours do not wrap at a day, so 26.5 h shows as 26:30:00.
        var total = row.Worker.ActiveTime
            + (row.ActiveTimeAccruing ? clock.GetElapsedTime(observedTimestamp) : TimeSpan.Zero);
        return string.Create(CultureInfo.InvariantCulture, $"{(long)total.TotalHours}:{total.Minutes:00}:{total.Seconds:00}");
    }

    /// <summary>
    /// The runtime model's thinking level wins over the configured one; a null level shows
    /// "Provider default".
    /// </summary>
    private static string Effort(BackgroundWorkerSnapshot worker) =>
        (worker.Runtime?.Model ?? worker.Model).ThinkingLevel?.ToString() ?? "Provider default";

    /// <summary>
    /// Stores or clears the worker's scroll anchor; a worker with no window, such as after detach,
    /// records nothing.
    /// </summary>
    private void Scrolled(Guid workerId, TranscriptAnchor? anchor)
    {
        if (!windows.ContainsKey(workerId))
        {
            return;
        }
        views.Update(state => state with
        {
            Workers = state.Workers with
            {
                Anchors = anchor is null ? state.Workers.Anchors.Remove(workerId) : state.Workers.Anchors.SetItem(workerId, anchor)
            }
        });
    }

    /// <summary>
    /// Loads the page before the window's oldest message and returns true only when that page is
    /// applied and holds messages. It returns false when the worker is not the open one, has no
    /// window, older history is already loading, or CaptureOlder yields no fence.
    /// </summary>
    private async Task<bool> NearTopAsync(Guid workerId, CancellationToken cancellationToken)
    {
        if (views.State.Workers.WorkerId != workerId
            || windows.GetValueOrDefault(workerId) is not { Current: not null } captured)
        {
            return false;
        }
        if (loadingOlder
            || captured.CaptureOlder() is not { } fence)
        {
            return false;
        }
        // The result applies only while the scope, the worker, and the captured window are unchanged; a
        // superseded read changes no visual state.
        var scope = views.State.Workers.ParentId;
        using var operation = ReadOperation(cancellationToken);
        // loadingOlder stops a second near-top request from starting while this one runs, and the
        // refresh shows that state on the pane.
        loadingOlder = true;
        Refresh();
        try
        {
            var older = await commands.ReadWorkerViewAsync(
                workerId, new() { NewestFirst = true, BeforeSequence = fence.Cursor }, operation.Token);
            if (sessions.Navigation.SelectedSessionId == scope
                && views.State.Workers.ParentId == scope
                && views.State.Workers.WorkerId == workerId
                && ReferenceEquals(captured, windows.GetValueOrDefault(workerId))
                && captured.ApplyOlder(older, fence))
            {
                windowChanges++;
                return older.Transcript.Count > 0;
            }
            return false;
        }
        // A removed worker's window stays as it was.
        catch (KeyNotFoundException)
        {
            return false;
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            loadingOlder = false;
            // After detach no refresh is requested.
            if (!lifetime.IsCancellationRequested)
            {
                Refresh();
            }
        }
    }

    private readonly ISessionCommands previews;
    private readonly ICoreSessions commands;
    private readonly ISessionsView sessions;
    private readonly ISessionEvents events;
    private readonly ConversationViews views;
    private readonly Func<PluginContext> plugin;
    private readonly NotificationRouter notifications;
    private readonly IFilePicker picker;
    private readonly TimeProvider clock;
    private readonly WorkspaceFileIndexes indexes;
    private readonly TranscriptFileLinks fileLinks;
    private readonly WorkerGroup active;
    private readonly WorkerGroup done;
    private readonly StackPanel heading;
    /// <summary>
    /// Clock timestamp of the last current list read, used by ActiveTime.
    /// </summary>
    private long observedTimestamp;
    /// <summary>
    /// Bumped by each ReadAsync, by Back, and on detach; IsCurrent compares a read's epoch against
    /// it.
    /// </summary>
    private long readEpoch;
    private int windowChanges;
    private bool unavailable;
    private bool loadingOlder;
    private string? error;
    private ShownList<(string Text, bool Monospaced)>? factsShown;
    private readonly Changes changes = new();
    private readonly object readsGate = new();
    /// <summary>
    /// Ids whose stop request is still pending.
    /// </summary>
    private readonly HashSet<Guid> stopping = [];
    private readonly ScrollViewer listPane = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly TextBlock listError = PanelParts.Status(string.Empty, true);
    private readonly TextBlock listEmpty = PanelParts.Note(string.Empty);
    private readonly DockPanel opened = new();
    private readonly TextBlock openedError = PanelParts.Status(string.Empty, true);
    private readonly TextBlock openedName = Forms.Text(string.Empty, "panel-title");
    private readonly TextBlock openedState = PanelParts.Detail();
    private readonly StackPanel facts = Forms.Stack(4);
    private readonly TextBlock gap = PanelParts.Status(
        "The loaded window contains older history and recent activity. Intermediate turns remain in history.", false);
    private readonly TextBlock unavailableNote = PanelParts.Note("This worker is no longer available.");
    private readonly TextBlock loadingNote = PanelParts.Note("Loading worker history");
    private readonly TextBlock noMessages = PanelParts.Note("No recorded messages.");
    private readonly Grid panesHost = new();
    private readonly TranscriptPanes panes = new();
    /// <summary>
    /// Transcript windows per worker id.
    /// </summary>
    private readonly Dictionary<Guid, WorkerTranscriptWindow> windows = [];
    private readonly DispatcherTimer ticking = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Replaced on every InitializeAsync; cancelled and disposed on detach.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// Guarded by readsGate; ResetReads replaces it, and the navigation handler cancels it.
    /// </summary>
    private CancellationTokenSource reads = new();
    private IReadOnlyList<WorkerListViewRow> rows = [];
    /// The next list draw puts back the scroll position the list had before a worker was opened.
    private bool restoreList = true;
    /// The opened worker's name, set when the worker is opened and refreshed by each read.
    private string openedNameText = string.Empty;

    /// <summary>
    /// Local change signal that worker events send through, exposed as one of the panel's change
    /// sources.
    /// </summary>
    private sealed class Changes : IChangeNotifier
    {
        private readonly ChangeSignal signal = new("WorkersPanel", null);

        internal void Send() => signal.Send();

        public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
            Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
            signal.SubscribeAsync(callback, cancellationToken);
    }

    // Keyed row host for one of the two worker lists, so a read updates rows in place rather than
    // rebuilding them.
    private sealed class WorkerGroup
    {
        /// <summary>
        /// Keyed by worker id: existing row views are updated through Show, and new ids get a new
        /// WorkerRowView.
        /// </summary>
        private readonly KeyedViews<Guid, WorkerRow, WorkerRowView> views;
        private readonly StackPanel rows = new();
        private readonly DockPanel header;
        private readonly TextBlock title;
        private readonly TextBlock count;
        private readonly string text;

        /// <summary>
        /// The heading row uses the same column layout as the rows, and the table is a shared-size
        /// scope, so each heading lines up with its auto-sized column.
        /// </summary>
        internal WorkerGroup(WorkersPanel panel, string text, string name)
        {
            this.text = text;
            views = new(row => row.Id, row => new WorkerRowView(panel, row), (view, row) => view.Show(row), null);
            header = PanelParts.Section(out title, out count);
            var heading = WorkerRowView.Columns(new() { Margin = new(10, 0) });
            var headings = new[] { "Name", "Model", "Effort", "Time active", "State", string.Empty };
            for (var index = 0; index < headings.Length; index++)
            {
                WorkerRowView.Cell(heading, Forms.Text(headings[index].ToUpperInvariant(), "panel-section-title"), index);
            }
            var table = new StackPanel();
            table.Classes.Add("workers-table");
            Grid.SetIsSharedSizeScope(table, true);
            table.Children.Add(heading);
            table.Children.Add(rows);
            Section = Forms.Stack(0, header, table);
            Section.Classes.Add("workers-group");
            AutomationProperties.SetName(Section, name);
        }

        internal StackPanel Section { get; }

        internal void Show(IReadOnlyList<WorkerRow> shown)
        {
            // The count in the header comes from the rows passed in.
            Section.IsVisible = shown.Count > 0;
            PanelParts.ShowSection(header, title, count, text, shown.Count);
            views.Apply(rows.Children, shown);
        }

        /// <summary>
        /// Returns null for a worker with no row in this group.
        /// </summary>
        internal WorkerRowView? Find(Guid workerId) => views.Find(workerId);
    }

    // One worker row, kept across reads and updated in place, with a thin update for the
    // once-a-second active time.
    private sealed class WorkerRowView : Decorator
    {
        /// <summary>
        /// The row's open button wraps the whole grid, the Stop button included.
        /// </summary>
        private readonly Button stop;
        private readonly Button open = PanelParts.Row();
        private readonly TextBlock name = PanelParts.Name();
        private readonly TextBlock model = PanelParts.Detail();
        private readonly TextBlock effort = PanelParts.Detail();
        private readonly TextBlock time = PanelParts.Detail("workers-time");
        private readonly TextBlock state = PanelParts.Detail();

        internal WorkerRowView(WorkersPanel panel, WorkerRow row)
        {
            var workerId = row.Id;
            var grid = Columns(new());
            open.Click += (_, _) => panel.Open(workerId);
            stop = PanelParts.RowButton("Stop", () => panel.StopAsync(workerId));
            // Marks the click handled so pressing Stop does not also bubble up to the enclosing
            // open button.
            stop.Click += (_, args) => args.Handled = true;
            Control[] cells = [name, model, effort, time, state, stop];
            for (var index = 0; index < cells.Length; index++)
            {
                Cell(grid, cells[index], index);
            }
            open.Content = grid;
            // The copied id is in the hyphenated "D" format.
            open.ContextMenu = RowCopy.Menu(open, ("Copy worker id", () => Task.FromResult(workerId.ToString("D"))));
            Child = open;
            Show(row);
        }

        // A star name column, then auto columns sized alike across the table.
        internal static Grid Columns(Grid grid)
        {
            // Six columns, matching the six heading texts and the six row cells by index.
            grid.ColumnSpacing = 12;
            grid.ColumnDefinitions.Add(new(GridLength.Star));
            foreach (var cell in new[] { "model", "effort", "time", "state", "stop" })
            {
                // Each auto column joins a shared size group, so the widest cell in a column sets
                // that width for every row and the heading.
                grid.ColumnDefinitions.Add(new(GridLength.Auto) { SharedSizeGroup = $"workers_{cell}" });
            }
            return grid;
        }

        internal static void Cell(Grid grid, Control cell, int column)
        {
            cell.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        /// <summary>
        /// Stop is hidden unless the worker is running or stopping, and disabled while its stop is
        /// pending.
        /// </summary>
        internal void Show(WorkerRow row)
        {
            name.Text = row.Name;
            ToolTip.SetTip(open, row.Task);
            AutomationProperties.SetName(open, row.Name);
            model.Text = row.ModelId;
            ToolTip.SetTip(model, row.ConnectionId);
            effort.Text = row.Effort;
            state.Text = row.State;
            ToolTip.SetTip(state, row.StateTip);
            stop.IsVisible = row.Stoppable;
            stop.IsEnabled = row.StopEnabled;
            AutomationProperties.SetName(stop, $"Stop {row.Name}");
        }

        internal void ShowTime(string text)
        {
            // Skips the write when the text is unchanged, which is the common case between
            // one-second ticks for a worker that no longer accrues time.
            if (time.Text != text)
            {
                time.Text = text;
            }
        }
    }
}
