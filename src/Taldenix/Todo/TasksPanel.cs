using Avalonia.Automation;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;
using Avalonia.Threading;

namespace Taldenix.Todo;

/// <summary>The panel showing open and finished tasks for the orchestrator and each worker.</summary>
public sealed class TasksPanel : AgentPanel, IAsyncDisposable
{
    private TasksPanelModel? model;
    private TasksView? view;
    private UiRefresh? refresh;
    private IPluginRegistration? selection;
    private long selectionRevision;
    private bool started;

    /// <summary>Records the pane title last published to the host.</summary>
    private string title = "Tasks";

    /// <summary>Names the panel for automation.</summary>
    public TasksPanel() => AutomationProperties.SetName(this, "Tasks");

    /// <summary>Builds the model and view and starts following the selection when the host attaches the tree.</summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Attaching can happen more than once; the model, view and subscription are built only on
        // the first attach.
        if(started) return;
        started = true;
        var lifetime = SurfaceContext.Lifetime;
        model = new(TodoPlugin.For(PluginContext), PluginContext.BackgroundWorkers, PluginContext.Notifications,
            PluginContext.Services.Logging.CreateLogger("Taldenix.Agent.Plugins.Todo"));
        Content = view = new(model, PluginContext.Ui, lifetime);
        refresh = new(Render, DispatcherPriority.Background);
        // Changes are coalesced through the refresh and rendered at background priority rather
        // than once per event.
        model.Changed += refresh.Request;
        _ = StartAsync(model, lifetime);
    }

    /// <summary>Stops following the selection and releases the model.</summary>
    public async ValueTask DisposeAsync()
    {
        // The subscription is released first so no selection callback reaches a disposed model.
        if(selection is not null) await selection.DisposeAsync();
        if(model is not null)
        {
            if(refresh is not null) model.Changed -= refresh.Request;
            await model.DisposeAsync();
        }
    }

    /// <summary>The refresh callback: shows the model's state and publishes a changed title.</summary>
    private void Render()
    {
        if(model is null || view is null) return;
        var shown = model.Shown;
        view.Show(shown);
        // Publishes only when the title differs, so repeated renders of the same session do not
        // call the host again.
        if(shown.Title == title) return;
        // Recorded before the call completes, so a later render with the same title does not
        // publish it twice.
        title = shown.Title;
        _ = SetTitleAsync(shown.Title);
    }

    /// <summary>Takes the starting selection and follows later changes.</summary>
    private async Task StartAsync(TasksPanelModel current, CancellationToken lifetime)
    {
        try
        {
            await current.StartAsync(lifetime);
            selection = await PluginContext.Sessions.SubscribeSelectionAsync(
                (value, token) =>
                {
                    // Bumped before selecting so StartAsync can tell that a live change has
                    // overtaken its initial read.
                    Interlocked.Increment(ref selectionRevision);
                    return new ValueTask(current.SelectAsync(value, token));
                },
                lifetime);
            // Read the revision only after subscribing: if a change arrives while the initial read
            // is pending, the counter moves and the stale initial value is not applied over it.
            var initial = Interlocked.Read(ref selectionRevision);
            var selected = await PluginContext.Sessions.GetSelectionAsync(lifetime);
            if(initial == Interlocked.Read(ref selectionRevision))
                await current.SelectAsync(selected, lifetime);
        }
        catch(OperationCanceledException) when(lifetime.IsCancellationRequested)
        {
        }
        catch(Exception failure)
        {
            current.ShowFailure("The Tasks panel could not follow the selected session.", failure);
        }
    }

    /// <summary>Publishes the pane title for the session being shown.</summary>
    private async Task SetTitleAsync(string text)
    {
        var lifetime = SurfaceContext.Lifetime;
        try
        {
            await Controller!.SetTitleAsync(text, lifetime);
        }
        catch(OperationCanceledException) when(lifetime.IsCancellationRequested)
        {
        }
        catch(InvalidOperationException) when(lifetime.IsCancellationRequested)
        {
        }
    }
}
