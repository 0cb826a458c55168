/*
 * Shows a banner while session navigation reports a waiting work stop, with the explanation text
 * and the buttons from WorkStopControls. Render stores the latest view and draws it. The controls
 * also call Draw on each countdown tick, so the stored view is drawn again without a new read.
 * Core replacement stops are never shown here.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class WorkStopBanner : Watching<WorkStopBanner.Shown>
{
    private readonly ShellContext shell;
    private readonly TextBlock text = new()
    {
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
    };
    private readonly WorkStopControls controls;
    /// <summary>
    /// This is the last view passed to Render. Redraws started by the controls' timer use it.
    /// </summary>
    private WorkStopView? view;

    public WorkStopBanner(ShellContext shell)
    {
        this.shell = shell;
        controls = new WorkStopControls(shell, Draw);
        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8
        };
        actions.Children.Add(text);
        actions.Children.Add(controls.Buttons);
        Classes.Add("shell-banner");
        Content = actions;
    }

    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(shell.Get<ISessionsView>().NavigationChanges.SubscribeChangesAsync)];

    protected override Task<Shown?> ReadAsync(CancellationToken cancellationToken) =>
        Task.FromResult<Shown?>(new(shell.Get<ISessionsView>().Navigation.WorkStop));

    protected override void Render(Shown? previous, Shown current)
    {
        view = current.View;
        Draw();
    }

    private void Draw()
    {
        // Only a Waiting stop that is not a core replacement counts. Any other state or operation
        // gives null, which hides the banner and makes the controls stop their countdown.
        var waiting = view is { State: WorkStopState.Waiting, Operation: not WorkStopOperation.CoreReplacement } value
            ? value
            : null;
        IsVisible = waiting is not null;
        text.Text = controls.Show(waiting);
    }

    public sealed record Shown(WorkStopView View);
}
