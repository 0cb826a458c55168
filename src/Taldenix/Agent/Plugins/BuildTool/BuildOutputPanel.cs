/*
 * Panel that shows the latest build run of the session selected in the host. The first attach
 * builds the layout, hooks the coordinator's Changed event to a background-priority UiRefresh and
 * starts following the selection. Render then reads the coordinator's latest snapshot for that
 * session and fills the heading, step list and output tail. DisposeAsync unhooks the event and
 * drops the selection subscription.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>The output panel: the selected session's latest build run, its steps, its diagnostic counts and the tail of its output.</summary>
public sealed class BuildOutputPanel : AgentPanel, IAsyncDisposable
{
    private readonly TextBlock heading = new() { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock steps = new() { TextWrapping = TextWrapping.Wrap };
    private readonly SelectableTextBlock output = new() { FontFamily = new FontFamily("monospace"), TextWrapping = TextWrapping.NoWrap };
    private BuildRunCoordinator? coordinator;
    private UiRefresh? refresh;
    private IPluginRegistration? selection;
    private Guid? session;
    private bool started;

    public BuildOutputPanel() => AutomationProperties.SetName(this, "Output");

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Content and subscriptions are set up only on the first attach; later attaches reuse
        // them.
        if (started) return;
        started = true;
        coordinator = BuildToolPlugin.For(PluginContext);
        Content = new DockPanel
        {
            Margin = new Avalonia.Thickness(8),
            Children =
            {
                new StackPanel { Spacing = 4, [DockPanel.DockProperty] = Dock.Top, Children = { heading, steps } },
                new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = output }
            }
        };
        refresh = new(Render, DispatcherPriority.Background);
        coordinator.Changed += refresh.Request;
        _ = FollowSelectionAsync(SurfaceContext.Lifetime);
    }

    private async Task FollowSelectionAsync(CancellationToken lifetime)
    {
        try
        {
            // Subscribing before reading the current selection means no change is missed between
            // the two calls.
            selection = await PluginContext.Sessions.SubscribeSelectionAsync((value, _) =>
            {
                session = value.Session.Id;
                refresh?.Request();
                return ValueTask.CompletedTask;
            }, lifetime);
            // ??= keeps a session already delivered by the subscription instead of overwriting it
            // with this older read.
            session ??= (await PluginContext.Sessions.GetSelectionAsync(lifetime))?.Session.Id;
            refresh?.Request();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    private void Render()
    {
        BuildRunSnapshot? run = coordinator is not null && session is { } id ? coordinator.Latest(id) : null;
        if (run is null)
        {
            heading.Text = "No build has run in this session.";
            steps.Text = output.Text = string.Empty;
            return;
        }
        // A run of target "build" that is running and stopping, with 2 errors, 1 warning and 1234
        // ms elapsed, reads "build: running, stopping · 2 errors, 1 warnings · 1.2 s".
        heading.Text = $"{run.Target}: {run.State}{(run.Stopping ? ", stopping" : string.Empty)} · {run.ErrorCount} errors, {run.WarningCount} warnings · {run.ElapsedMs / 1000.0:0.0} s";
        steps.Text = string.Join("\n", run.Steps.Select(step =>
            $"{step.Index + 1}. {step.Command} — {step.State}{(step.ExitCode is { } code ? $" (exit {code})" : string.Empty)}"));
        // A leading ellipsis line marks that the start of the output was cut off.
        output.Text = (run.TailTruncated ? "…\n" : string.Empty) + run.Tail;
    }

    public async ValueTask DisposeAsync()
    {
        // The method group yields a delegate equal to the one added, so this removes the handler.
        if (coordinator is not null && refresh is not null) coordinator.Changed -= refresh.Request;
        if (selection is not null) await selection.DisposeAsync();
    }
}
