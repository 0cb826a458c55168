using Avalonia.Automation;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>
/// The panel surface that shows the selected session's Git workspace and
/// follows selection changes.
/// </summary>
public sealed class GitPanel : AgentPanel, IAsyncDisposable
{
    private GitWorkspaceState? state;
    private GitPanelView? view;
    private IPluginRegistration? selection;
    private long selectionRevision;
    private bool started;
    /// <summary>Completes after the workspace is loaded and the follow registered.</summary>
    private Task start = Task.CompletedTask;

    public GitPanel()
    {
        AutomationProperties.SetName(this, "Git");
    }

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Attaching again after a detach must not load the state a second time or subscribe to the
        // selection twice.
        if (started)
        {
            return;
        }

        started = true;
        state = GitPlugin.For(PluginContext).State;
        // The view shows at once; loading and following the selection start behind it.
        Content = view = new(state);
        start = StartAsync(state);
        // A diff asked for on opening waits until the start is done.
        if (GitDiffArguments.Read(SurfaceContext.Arguments) is { } first)
        {
            // Not awaited: the attach handler returns at once, and any failure other than
            // cancellation stays inside the returned task.
            ShowAfterStartAsync(state, first);
        }
    }

    /// <summary>
    /// A later diff request is shown in the open panel once it has started.
    /// </summary>
    public override ValueTask<bool> OnInvocationAsync(PanelInvocation invocation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        if (invocation.Arguments is null)
        {
            // An invocation with no arguments only brings the panel forward and still counts as
            // handled.
            return ValueTask.FromResult(true);
        }
        if (GitDiffArguments.Read(invocation.Arguments) is not { } arguments)
        {
            // Arguments that are not a diff request are reported as not handled.
            return ValueTask.FromResult(false);
        }
        if (state is { } current)
        {
            ShowAfterStartAsync(current, arguments);
        }
        return ValueTask.FromResult(true);
    }

    /// <summary>
    /// Stops following the selection and releases the view.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (selection is not null)
        {
            await selection.DisposeAsync();
        }
        view?.Dispose();
    }

    private async Task StartAsync(GitWorkspaceState current)
    {
        CancellationToken lifetime = SurfaceContext.Lifetime;
        try
        {
            global::Taldenix.Agent.Sdk.IPluginRegistration? subscribed = await PluginContext.Sessions.SubscribeSelectionAsync(
                async (value, token) =>
                {
                    // Each selection change bumps the revision, which lets the start tell whether
                    // a change came in while it was reading the selection.
                    Interlocked.Increment(ref selectionRevision);
                    await current.FollowSessionAsync(value.Session, token);
                },
                lifetime);
            selection = subscribed;
            // The current selection is followed only if no change arrived in the meantime.
            long initial = Interlocked.Read(ref selectionRevision);
            Taldenix.Agent.Sdk.SessionSelection now = await PluginContext.Sessions.GetSelectionAsync(lifetime);
            // If the subscription already delivered a newer selection, following the older value
            // read here would overwrite it.
            if (initial == Interlocked.Read(ref selectionRevision))
            {
                await current.FollowSessionAsync(now.Session, lifetime);
            }

            await Controller.SetTitleAsync("Git", lifetime);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    private async Task ShowAfterStartAsync(GitWorkspaceState current, GitDiffArguments arguments)
    {
        // Waiting for the start keeps a diff from opening before the workspace follows a session.
        await start;
        try
        {
            await current.ShowDiffAsync(arguments, PluginContext.Lifetime);
        }
        catch (OperationCanceledException) when (PluginContext.Lifetime.IsCancellationRequested)
        {
        }
    }
}
