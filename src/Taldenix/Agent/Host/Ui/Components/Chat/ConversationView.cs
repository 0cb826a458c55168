/*
 * Shows the active conversation with a header and error lines docked at the top, the status bar
 * and composer docked at the bottom, and the transcript filling the rest. Owners lists the three
 * change feeds it watches: conversation changes, navigation changes and session commands.
 * ReadAsync folds the session state and any command failure into one Shown record, and Render
 * copies that record onto the controls. When a session fails to open, a single open error replaces
 * the usual status and error lines, and every part below the error lines is hidden.
 */
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>The active conversation: transcript over intake and status.</summary>
public sealed class ConversationView : Watching<ConversationView.Shown>
{
    /// <summary>
    /// The Kind of the data-store pause line, which errorLines styles as "muted" instead of
    /// "error".
    /// </summary>
    internal const string PausedKind = "paused";

    private readonly ISessionsView sessions;
    private readonly SessionCommands commands;
    private readonly Control body;
    private readonly ConversationHeader header = new();
    private readonly StackPanel errors = new() { Spacing = 4 };
    /// <summary>
    /// Lines are keyed by Kind, so ReadAsync adds each kind at most once. A key already shown keeps
    /// its TextBlock and only has its text replaced.
    /// </summary>
    private readonly KeyedViews<string, ErrorLine, TextBlock> errorLines = new(
        line => line.Kind,
        line => Forms.Text(line.Text, line.Kind == PausedKind ? "muted" : "error"),
        (view, line) => view.Text = line.Text);
    private readonly UiRegion transcriptRegion;
    private readonly UiRegion composerRegion;

    public ConversationView(
        ISessionsView sessions,
        SessionCommands commands,
        Transcript transcript,
        Composer composer,
        StatusBar statusBar)
    {
        this.sessions = sessions;
        this.commands = commands;
        transcriptRegion = new UiRegion("Transcript", () => transcript);
        composerRegion = new UiRegion("Composer", () => composer);
        // DockPanel docks children in the order they are added, and the last child, the
        // transcript, takes whatever space is left. The composer is added after the status bar, so
        // it sits just above it.
        var conversation = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(errors, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        DockPanel.SetDock(composerRegion, Dock.Bottom);
        // Render relies on this order: it skips the first two children, the header and the errors,
        // and hides the rest when the open fails.
        conversation.Children.Add(header);
        conversation.Children.Add(errors);
        conversation.Children.Add(statusBar);
        conversation.Children.Add(composerRegion);
        conversation.Children.Add(transcriptRegion);
        body = conversation;
        Content = conversation;
    }

    /// <summary>
    /// What the session's status shows: a session that is neither ready, starting
    /// nor working but whose workspace confirmation is still outstanding counts as
    /// initializing; anything else without a running status shows as stopped.
    /// </summary>
    internal static (string Label, string Kind) StatusOf(ConversationSnapshot? active) =>
        active?.Status == SessionStatus.Ready
            ? ("ready", "ok")
            : active?.Status == SessionStatus.Starting
                ? ("starting", "off")
                : active?.Status == SessionStatus.Turning
                    ? ("working", "ok")
                    : active is { Session.WorkspacePending: true }
                        ? ("Initializing…", "off initializing")
                        : ("stopped", "off");

    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new(sessions.ConversationChanges.SubscribeChangesAsync),
        new(sessions.NavigationChanges.SubscribeChangesAsync),
        new(commands.SubscribeChangesAsync),
    ];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Read the roster and the selection separately: their combined snapshot
        // marks either one changed whenever the other changes.
        var navigation = sessions.Navigation;
        var active = sessions.Selected;
        // Only a failure raised while opening a session takes over the view. Other command errors
        // come through ErrorFor further down.
        var failure = commands.Failure is { Opening: true } failed ? failed : null;
        // On a failed open, the project comes from the failing session's roster row, not from the
        // current selection. If there is no row or no roster, this is null, and the title reads
        // "no project".
        var project = failure is not null
            ? navigation.Row(failure.SessionId) is { } row
                ? navigation.Roster(row.ProjectId)?.Project
                : null
            : navigation.SelectedProject?.Project;
        // Kind can hold several space-separated style classes, such as "off initializing", which
        // Render splits apart.
        var (status, kind) = failure is not null
            ? ("not open", "off")
            : StatusOf(active);
        var shownErrors = new List<ErrorLine>();
        // An open failure is the only line shown. The pause, session, store, command and rules
        // lines are left out entirely.
        if (failure is not null)
        {
            shownErrors.Add(new ErrorLine("open", failure.Message));
        }
        else
        {
            // The pause notice shows only while a session is selected.
            if (navigation.DataStorePaused && active is not null)
            {
                shownErrors.Add(new ErrorLine(PausedKind, "Paused while Taldenix moves its data"));
            }
            if (active?.ErrorMessage is { } publishedError)
            {
                shownErrors.Add(new ErrorLine("session", publishedError));
            }
            if (navigation.StoreError is { } storeError)
            {
                shownErrors.Add(new ErrorLine("store", "This session is not being saved: " + storeError));
            }
            if (commands.ErrorFor(navigation.SelectedSessionId) is { } commandError)
            {
                shownErrors.Add(new ErrorLine("command", commandError));
            }
            if (navigation.RulesNotice is { } rulesNotice)
            {
                shownErrors.Add(new ErrorLine("rules", rulesNotice));
            }
        }
        // The result is built synchronously and returned as an already-completed task.
        return Task.FromResult(new Shown(
            ShellScope.Selected(sessions),
            active?.Id,
            project?.Name ?? "no project",
            status,
            kind,
            new ShownList<ErrorLine>(shownErrors),
            failure is not null));
    }

    protected override void Render(Shown previous, Shown current)
    {
        header.Target.Scope = current.Scope;
        transcriptRegion.Scope = current.ActiveId!;
        composerRegion.Scope = current.ActiveId!;
        header.Title.Text = current.Title;
        header.Status.Text = current.Status;
        // Each of the three classes is switched on or off explicitly, so no class from the
        // previous status is left behind. For example, "off initializing" sets off and
        // initializing and clears ok.
        foreach (var state in new[] { "ok", "off", "initializing" })
        {
            header.Status.Classes.Set(state, current.StatusKind.Split(' ').Contains(state));
        }
        // Brings the error panel's children in line with the new list, keyed by Kind.
        errorLines.Apply(errors.Children, current.Errors);
        // Hides the panel when there are no lines, so it takes no space.
        errors.IsVisible = current.Errors.Count > 0;
        // Skip(2) passes over the header and the errors. This hides or shows the status bar,
        // composer and transcript together.
        foreach (var part in ((DockPanel)body).Children.Skip(2))
        {
            part.IsVisible = !current.FailedOpen;
        }
    }

    public sealed record Shown(
        SurfaceScopeContext Scope,
        Guid? ActiveId,
        string Title,
        string Status,
        string StatusKind,
        ShownList<ErrorLine> Errors,
        bool FailedOpen);

    public sealed record ErrorLine(string Kind, string Text);
}

/// <summary>
/// Conversation identity and status, docked above the transcript so they stay
/// visible while the transcript scrolls.
/// </summary>
internal sealed class ConversationHeader : Border
{
    internal TextBlock Title { get; } = Forms.Text(string.Empty, "title");
    internal TextBlock Status { get; } = Forms.Text(string.Empty, "status");
    internal CompositionTarget Target { get; }

    internal ConversationHeader()
    {
        // A long title is cut off with an ellipsis instead of wrapping, so the header stays a
        // single row.
        Title.TextWrapping = TextWrapping.NoWrap;
        Title.TextTrimming = TextTrimming.CharacterEllipsis;

        // Both are docked right in the order they are added, so the bar sits rightmost, the status
        // sits to its left, and the title fills the remaining width.
        var bar = new ContextStripSpace();
        var body = new DockPanel();
        DockPanel.SetDock(bar, Dock.Right);
        DockPanel.SetDock(Status, Dock.Right);
        body.Children.Add(bar);
        body.Children.Add(Status);
        body.Children.Add(Title);
        Target = new CompositionTarget
        {
            TargetName = "conversation-header",
            Content = body,
        };
        Target.Classes.Add("conversation-header");
        Child = Target;
        Classes.Add("conversation-head");
    }

    /// <summary>
    /// Avalonia matches styles by style key, so this subclass takes Border's styles.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);
}
