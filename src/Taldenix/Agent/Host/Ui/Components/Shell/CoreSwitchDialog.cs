/*
 * Shows a modal dialog for a core switch, driven by change notifications from the upgrade status
 * and the sessions view. The Watching base subscribes through Owners. ReadAsync snapshots the
 * switch progress and the work stop into a Shown record. Render stores both and calls Draw, which
 * opens or closes the modal on the ModalLayer. Closing is accepted only once the switch has an
 * outcome; it records that operation's id, so later notifications for the same switch keep the
 * dialog hidden while a new operation opens it again. The nested Modal builds its visual tree once
 * and sends close and dismiss requests back to the owner.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>The modal display of a core switch, in progress or finished, sharing the alert frame. It cannot be dismissed
/// until the operation ends, because closing it must never leave a switch running with nothing watching it.</summary>
public sealed partial class CoreSwitchDialog : Watching<CoreSwitchDialog.Shown>
{
    private readonly ShellContext shell;
    private readonly Modal view;
    private CoreSwitchProgress? progress;
    private WorkStopView? stop;
    /// <summary>
    /// Id of the operation the user last closed; Draw compares it so that a finished switch does
    /// not reappear on the next change notification.
    /// </summary>
    private Guid? closed;
    /// <summary>
    /// Whether the view is currently on the modal layer, so that Show and Close are each called
    /// once per transition.
    /// </summary>
    private bool shown;

    public CoreSwitchDialog(ShellContext shell)
    {
        this.shell = shell;
        view = new Modal(this, shell);
        // This control itself stays hidden; what the user sees is the Modal pushed onto the
        // ModalLayer.
        IsVisible = false;
    }

    private ICoreUpgradeStatus Status => shell.Get<ICoreUpgradeStatus>();

    /// <summary>Must watch the session registry as well as the switch, because whether there are sessions to account
    /// for, and so whether any confirmation is needed at all, is something the switch itself does not know.</summary>
    protected override IEnumerable<UiChangeSubscription> Owners => new[]
    {
        new UiChangeSubscription(Status.SwitchChanges.SubscribeChangesAsync),
        new UiChangeSubscription(shell.Get<ISessionsView>().NavigationChanges.SubscribeChangesAsync)
    };

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new Shown(Status.Switch, shell.Get<ISessionsView>().Navigation.WorkStop));

    protected override void Render(Shown previous, Shown current)
    {
        progress = current.Progress;
        stop = current.Stop;
        Draw();
    }

    private void Draw()
    {
        var modals = shell.Get<ModalLayer>();
        var current = progress;

        // No switch, or the switch the user already closed, means the modal comes down if it is
        // up.
        if (current is null || current.OperationId == closed)
        {
            if (shown) modals.Close(view);
            shown = false;
            return;
        }

        // The work-stop view is handed over only while the switch is unfinished, sitting at
        // HaltWorkingSessions, and the stop is waiting for a core replacement; in every other case
        // null is passed.
        view.Show(current, current.Outcome is null && current.Step == CoreSwitchStep.HaltWorkingSessions && stop is { State: WorkStopState.Waiting, Operation: WorkStopOperation.CoreReplacement } active ? active : null);

        if (!shown) modals.Show(view);
        shown = true;
    }

    private void Close()
    {
        var current = progress;
        // Close does nothing while Outcome is null, so a running switch always keeps its dialog.
        if (current is not { Outcome: not null }) return;
        closed = current.OperationId;
        Draw();
    }

    /// <summary>
    /// Any step without its own arm falls to the last label, not just the final resume step.
    /// </summary>
    internal static string StepName(CoreSwitchStep step) => step switch
    {
        CoreSwitchStep.PauseNewActivity => "Pause new activity",
        CoreSwitchStep.HaltWorkingSessions => "Halt working sessions",
        CoreSwitchStep.ExportHandoff => "Export the handoff",
        CoreSwitchStep.ShutDownOldCore => "Shut down the old core",
        CoreSwitchStep.LoadNewCore => "Load the new core",
        CoreSwitchStep.ImportHandoff => "Import the handoff",
        CoreSwitchStep.CheckHealth => "Check health",
        CoreSwitchStep.LiftPause => "Lift the pause",
        _ => "Resume halted sessions"
    };

    internal static string Count(long done, long? total)
    {
        // The unit comes from the total when it is known, otherwise from done, so both figures
        // share one unit. For example, 512_000 with no total gives "512 KB written", and 250_000
        // of 3_000_000 gives "0 MB of 3 MB".
        var megabytes = (total ?? done) >= 1_000_000;
        string Format(long bytes) => megabytes ? $"{bytes / 1e6:N0} MB" : $"{bytes / 1e3:N0} KB";
        return total is { } size ? $"{Format(done)} of {Format(size)}" : $"{Format(done)} written";
    }

    private sealed partial class Modal : IModal
    {
        private readonly CoreSwitchDialog owner;
        private readonly Border frame = new() { Focusable = true };
        private readonly TextBlock title = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock description = new() { TextWrapping = TextWrapping.Wrap };
        private readonly Grid step = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        private readonly TextBlock stepName = new();
        private readonly TextBlock stepNumber = new();
        private readonly TextBlock wait = new() { TextWrapping = TextWrapping.Wrap };
        private readonly WorkStopControls controls;
        private readonly ProgressBar bar = new() { Minimum = 0, Maximum = 1 };
        private readonly TextBlock detail = new();
        private readonly StackPanel footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        internal Modal(CoreSwitchDialog owner, ShellContext shell)
        {
            this.owner = owner;
            // Draw is handed in as a callback so the dialog can repaint after a work-stop button
            // acts, without waiting for a notification.
            controls = new WorkStopControls(shell, owner.Draw);
            title.Classes.Add("dialog-title");
            description.Classes.Add("dialog-description");
            stepNumber.Classes.Add("core-switch-count");
            Grid.SetColumn(stepNumber, 1);
            step.Children.Add(stepName);
            step.Children.Add(stepNumber);
            step.Classes.Add("core-switch-step");
            wait.Classes.Add("core-switch-detail");
            detail.Classes.Add("core-switch-detail");
            var close = new Button { Content = "Close" };
            close.Classes.Add("secondary");
            // The button goes through the owner's Close, so it has no effect until the switch has
            // finished.
            close.Click += (_, _) => owner.Close();
            footer.Children.Add(close);
            footer.Classes.Add("dialog-footer");

            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(title);
            body.Children.Add(description);
            body.Children.Add(step);
            body.Children.Add(wait);
            body.Children.Add(controls.Buttons);
            body.Children.Add(bar);
            body.Children.Add(detail);
            body.Children.Add(footer);

            frame.Child = body;
            frame.Classes.Add("alert-dialog");
            frame.Classes.Add(DialogSizes.StyleClass(DialogSize.Narrow));
        }

        public Control View => frame;

        /// <summary>
        /// Dismiss requests follow the same rule as the Close button and are ignored while the
        /// switch runs.
        /// </summary>
        public void RequestDismiss() => owner.Close();

        /// <summary>Whatever the core said about sessions travels with the short reason, so the later reasons read as
        /// one sentence rather than two.</summary>
        private static string Reason(CoreSwitchProgress progress)
        {
            var reason = progress.Reason;
            // A period is added only when missing: "Sessions busy" becomes "Sessions busy. " and
            // "Done." becomes "Done. ". A null or empty reason gives an empty string.
            return string.IsNullOrEmpty(reason) ? string.Empty : $"{reason.TrimEnd()}{(reason.TrimEnd().EndsWith('.') ? " " : ". ")}";
        }
    }

    /// <summary>
    /// Snapshot compared by Render's caller; Stop is the sessions view's current work stop, which
    /// can be null.
    /// </summary>
    public sealed record Shown(CoreSwitchProgress? Progress, WorkStopView? Stop);
}
