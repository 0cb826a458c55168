using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>
///     Grant THIS session folders on top of the project without widening the project.  The rows are the effective
///     set: what the project grants first (inherited, tagged, never removable here), then what the session adds; the
///     primary folder is exactly one radio across both, defaulting to the project's; refused grants are flagged and
///     block saving.
/// </summary>
public sealed class SessionAccess : Watching<SessionAccess.Shown>
{
    private readonly ProjectSidebarState state;
    private readonly IFilePicker picker;
    private readonly AgentReadScope? guard;
    private readonly SurfaceScopeContext scope;
    private readonly IReadOnlyList<string> inherited;
    private readonly IReadOnlyList<string> granted;
    private readonly IReadOnlyList<string> inheritedRead;
    private readonly IReadOnlyList<string> read;
    private readonly string primary;
    private readonly Func<Result?, Task> closed;
    private readonly StackPanel list = Forms.Stack(4);
    /// <summary>
    /// Rows are keyed by (inherited, path), so the same folder granted by both the project and the
    /// session gets two separate views.
    /// </summary>
    private readonly KeyedViews<(bool, string), AccessRow, AccessRowView> rows;
    private Sheet? sheet;
    private Button? save;
    private bool answered;

    /// <summary>The outcome handed back when the sheet closes: the session's granted folders and primary.</summary>
    public sealed record Result(IReadOnlyList<string> Granted, IReadOnlyList<string> Read, string Primary);

    /// <summary>What the session can reach, read against <c>refusedAsync</c>, rows in the dialog's order (inherited
    /// first), each tagged with whether the project grants it and why a proposed grant is refused.</summary>
    public sealed record Shown(ShownList<AccessRow> Rows);

    /// <summary>One folder row: <paramref name="Inherited"/> ones are tagged and stay; the others are signed off in
    /// the dialog; exactly one of the two lists is primary; <see cref="Refusal"/> flags one the boundary rejects
    /// (saving is blocked while it is listed).</summary>
    public sealed record AccessRow(bool Inherited, string Path, bool Primary, bool Read)
    {
        public string? Refusal { get; init; }
    }

    private SessionAccess(ProjectSidebarState state, IFilePicker picker, AgentReadScope? guard,
        SurfaceScopeContext scope, IReadOnlyList<string> inherited, IReadOnlyList<string> inheritedRead,
        IReadOnlyList<string> granted, IReadOnlyList<string> read, string primary, Func<Result?, Task> closed)
    {
        this.state = state;
        this.picker = picker;
        this.guard = guard;
        this.scope = scope;
        this.inherited = inherited;
        this.granted = granted;
        this.inheritedRead = inheritedRead;
        this.read = read;
        this.primary = primary;
        this.closed = closed;
        rows = new KeyedViews<(bool, string), AccessRow, AccessRowView>(
            row => (row.Inherited, row.Path),
            row => new AccessRowView(this, row),
            (view, row) => view.Show(row));
        list.Classes.Add("paths");
        Content = Forms.Stack(6,
            Forms.Text("Granted directories", "label"),
            Forms.Text("Folders this session can reach. Read: the session can look but not change anything there (in Workspace mode).", "description"),
            list);
    }

    /// <summary>
    /// Without a session id the draft is keyed by Guid.Empty, so every sessionless sheet shares one
    /// draft key.
    /// </summary>
    private Guid SessionId => scope.SessionId ?? Guid.Empty;

    /// <summary>
    /// The persisted draft is used only while it belongs to this session; otherwise one is rebuilt
    /// from the values passed to Open. An empty primary falls back to the first inherited folder,
    /// or stays empty when the project grants none.
    /// </summary>
    private SessionAccessDraft Draft => state.State.Access is { } draft && draft.SessionId == SessionId
        ? draft
        : new SessionAccessDraft(SessionId, granted.ToArray().ToImmutableArray(),
            string.IsNullOrEmpty(primary) ? inherited.Count > 0 ? inherited[0] : string.Empty : primary)
        { Read = read.ToArray().ToImmutableArray() };

    /// <summary>Open the sheet; <paramref name="closed"/> runs with the granted folders and primary on save, or null
    /// on cancel.</summary>
    public static SessionAccess Open(ModalLayer layer, ProjectSidebarState state, IFilePicker picker,
        AgentReadScope? guard, SurfaceScopeContext scope, IReadOnlyList<string> inherited,
        IReadOnlyList<string> inheritedRead, IReadOnlyList<string> granted, IReadOnlyList<string> read, string primary,
        Func<Result?, Task> closed)
    {
        var access = new SessionAccess(state, picker, guard, scope, inherited, inheritedRead, granted, read, primary, closed);
        var actions = new DockPanel { LastChildFill = false };
        var add = Forms.Button("Add folder…", "secondary", access.AddAsync);
        DockPanel.SetDock(add, Dock.Left);
        actions.Children.Add(add);
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        trailing.Children.Add(Forms.Button("Cancel", "secondary", () => access.AnswerAsync(null)));
        // The result is built from the draft at click time, so it reflects every change made since
        // the sheet opened.
        access.save = Forms.Button("Save", "primary",
            () => access.AnswerAsync(new Result(access.Draft.Granted.AsSpan().ToArray(),
                access.Draft.Read.AsSpan().ToArray(), access.Draft.Primary)));
        trailing.Children.Add(access.save);
        DockPanel.SetDock(trailing, Dock.Right);
        actions.Children.Add(trailing);
        access.sheet = new Sheet(layer, "Session access", access, null, null, actions, "sheet", "session-access", scope)
        {
            Dismissed = () => access.AnswerAsync(null),
        };
        access.sheet.Show();
        return access;
    }

    /// <summary>Drop the sheet without an outcome (the session is gone).</summary>
    public void Close()
    {
        // Setting the flag first keeps a later Dismissed callback from calling the closed handler
        // after a silent close.
        answered = true;
        sheet!.Answered();
        sheet.Close();
    }

    /// <summary>Read the rows: the project's, then the session's draft — read against <see cref="AgentReadScope"/>
    /// (<c>refusedAsync</c>), each flagged <c>inherited</c> or a refusal.  Without a scope the rows are as given and
    /// nothing is refused.</summary>
    protected override IEnumerable<UiChangeSubscription> Owners => [new(state.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken = default)
    {
        var draft = Draft;
        var refused = guard is null
            ? (IReadOnlyList<(string Path, string Reason)>)[]
            : await guard.RefusedAsync(draft.Granted.AsSpan().ToArray(), cancellationToken);
        var items = new List<AccessRow>();
        items.AddRange(inherited.Select(path => new AccessRow(true, path, path == draft.Primary,
            inheritedRead.Contains(path, StringComparer.Ordinal))));
        items.AddRange(draft.Granted.Select(path => new AccessRow(false, path, path == draft.Primary,
            draft.Read.Contains(path))
        { Refusal = refused.FirstOrDefault(item => item.Path == path).Reason }));
        return new Shown(new(items));
    }

    protected override void Render(Shown previous, Shown current)
    {
        rows.Apply(list.Children, current.Rows);
        // Save stays disabled while any row carries a refusal; removing that grant re-renders the
        // rows and enables it again.
        save!.IsEnabled = current.Rows.All(row => row.Refusal is null);
    }

    private void Change(Func<SessionAccessDraft, SessionAccessDraft> change) => state.ChangeAccess(change(Draft));

    private async Task AddAsync()
    {
        if (await picker.PickFolderAsync("Grant this session a folder") is not { } folder) return;
        // A folder already granted is ignored rather than listed twice. New grants start as
        // read-only, so write access must be chosen explicitly.
        if (!Draft.Granted.Contains(folder))
            Change(draft => draft with { Granted = draft.Granted.Add(folder), Read = draft.Read.Add(folder) });
    }

    private async Task AnswerAsync(Result? result)
    {
        // Save, Cancel and dismissal can all arrive; the flag makes only the first one close the
        // sheet and call the callback.
        if (answered) return;
        answered = true;
        sheet!.Answered();
        sheet.Close();
        await closed(result);
    }

    /// <summary>One folder, projected by identity: every row offers the primary choice, the proposed ones also a
    /// level and removal.</summary>
    private sealed class AccessRowView : Border
    {
        private readonly Badge chip = new("Primary");
        private readonly Badge inherited = new("from project");
        private readonly Badge rejected = new("rejected", BadgeVariant.Error);
        private readonly TextBlock refusal = Forms.Text(string.Empty, "error");
        private readonly Button primary;
        private readonly Button? remove;
        private readonly ComboBox level;
        private bool syncing;

        public AccessRowView(SessionAccess access, AccessRow row)
        {
            var path = row.Path;
            chip.Classes.Add("primary-chip");
            primary = Forms.Button("make primary", "ghost", () => access.Change(
                draft => draft with { Primary = path }), ButtonSize.Small);
            ToolTip.SetTip(primary, "Run this session here");
            level = Forms.Select(
                [new("read", "Read"), new("read-write", "Read/Write")],
                row.Read ? "read" : "read-write",
                value =>
                {
                    // Show sets the selection while syncing is true, so re-rendering does not feed
                    // back as a user change. Inherited rows never edit the draft, because their
                    // level comes from the project.
                    if (!syncing && !row.Inherited)
                        access.Change(draft => draft with
                        {
                            Read = value == "read" ? draft.Read.Remove(path).Add(path) : draft.Read.Remove(path),
                        });
                });
            level.IsEnabled = !row.Inherited;
            Control menu = level;
            if (row.Inherited)
            {
                level.Classes.Add("inherited");
                // The cover sits over the disabled menu, takes no hits, and exists only for
                // styling the inherited level.
                var cover = new Avalonia.Controls.Shapes.Rectangle { IsHitTestVisible = false };
                cover.Classes.Add("inherited-level");
                menu = new Grid { Children = { level, cover } };
            }
            var panel = Forms.Row(
                Forms.Text(row.Path, "path", "folder"),
                menu,
                chip,
                inherited,
                rejected,
                refusal,
                primary);
            if (row.Inherited)
            {
                Classes.Add("inherited");
                ToolTip.SetTip(this, "Granted by the project");
            }
            else
            {
                // Removal drops the folder from both lists, so no stale read entry remains if it
                // is added again later.
                remove = Forms.Button("×", "ghost", () => access.Change(draft =>
                    draft with { Granted = draft.Granted.Remove(path), Read = draft.Read.Remove(path) }), ButtonSize.Small);
                ToolTip.SetTip(remove, "Remove");
                panel.Children.Add(remove);
            }
            Child = panel;
            Classes.Add("list-row");
            Show(row);
        }

        /// <summary>Project one row onto the folder (called again on every render).</summary>
        public void Show(AccessRow row)
        {
            syncing = true;
            // Index 0 is "read" and index 1 is "read-write", matching the order of the options
            // given to Select.
            try { level.SelectedIndex = row.Read ? 0 : 1; }
            finally { syncing = false; }
            Classes.Set("access-read", row.Read);
            chip.Content = row.Inherited ? "Primary · from project" : "Primary";
            chip.IsVisible = row.Primary;
            // The inherited tag hides on the primary row because the chip then reads "Primary ·
            // from project" instead.
            inherited.IsVisible = row.Inherited && !row.Primary;
            rejected.IsVisible = row.Refusal != null;
            refusal.Text = row.Refusal is { } why ? "Cannot be granted: " + why + "." : string.Empty;
            refusal.IsVisible = row.Refusal != null;
            // The primary row offers neither a make-primary button nor removal, so the chosen
            // primary can only change by picking another row. This keeps a removed grant from
            // being left as the primary.
            primary.IsVisible = !row.Primary;
            if (remove != null) remove.IsVisible = !row.Primary;
        }
    }
}
