using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Shared;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed class FileViewerPanel : AgentPanel, IAsyncDisposable
{
    public FileViewerPanel()
    {
        AutomationProperties.SetName(this, "File Viewer");
    }

    /// <summary>
    /// Attaching can happen more than once; the flag keeps the runtime, document and start chain
    /// from being built twice.
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (started)
        {
            return;
        }

        started = true;
        runtime = FileViewerPlugin.For(PluginContext);
        Content = document = new FileDocument(runtime.State, runtime.Browser, runtime.Viewers, PluginContext);
        start = StartAsync(runtime);
        // Arguments passed at creation are opened only after start finishes, through the same path
        // as later invocations.
        if (FileOpenArguments.Read(SurfaceContext.Arguments) is { } arguments)
        {
            _ = OpenAfterStartAsync(runtime, arguments);
        }
    }

    private async Task StartAsync(FileViewerRuntime current)
    {
        CancellationToken lifetime = SurfaceContext.Lifetime;
        try
        {
            selection = await PluginContext.Sessions.SubscribeSelectionAsync((value, token) =>
            {
                // A command and the initial snapshot can both arrive: whichever resolved second is
                // stale and must not select over a folder the user already chose. A monotonic
                // revision is decisive where comparing paths is not.
                Interlocked.Increment(ref selectionRevision);
                return new ValueTask(current.Browser.SelectAsync(value, token));
            }, lifetime);
            // Taken before reading the snapshot, so any selection event arriving during that read
            // bumps the revision and the snapshot is dropped.
            long initial = Interlocked.Read(in selectionRevision);
            SessionSelection current_selection = await PluginContext.Sessions.GetSelectionAsync(lifetime);
            if (initial == Interlocked.Read(in selectionRevision))
            {
                await current.Browser.SelectAsync(current_selection, lifetime);
            }
            // Restore the remembered file before the title is set and before any queued open runs.
            await current.State.ResumeAsync(lifetime);
            await Controller.SetTitleAsync("Files", lifetime);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    public override ValueTask<bool> OnInvocationAsync(PanelInvocation invocation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // Raising the already-open surface can name no document; the viewer keeps what it shows.
        if (!invocation.Arguments.HasValue)
        {
            return ValueTask.FromResult(true);
        }
        // Arguments that are present but unreadable are refused.
        if (FileOpenArguments.Read(invocation.Arguments) is not { } arguments)
        {
            return ValueTask.FromResult(false);
        }
        // Before attach there is no runtime, so the invocation is accepted but nothing is opened.
        if (runtime is { } current)
        {
            _ = OpenAfterStartAsync(current, arguments);
        }
        return ValueTask.FromResult(true);
    }

    /// <remarks>Runs after the start chain has installed the selection listener and restored the
    /// remembered file. Opening first would let that restore finish afterwards and switch the
    /// folder back under a request that asked for something specific.</remarks>
    private async Task OpenAfterStartAsync(FileViewerRuntime current, FileOpenArguments arguments)
    {
        // Waiting here orders every open after the start chain, even when it ends by cancellation.
        await start;
        try
        {
            await current.OpenInvocationAsync(arguments, SurfaceContext.Lifetime);
        }
        catch (OperationCanceledException) when (SurfaceContext.Lifetime.IsCancellationRequested)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Each part is released only if attach created it; suspending state and browser comes
        // last, after the listener and document are gone.
        if (selection is not null)
        {
            await selection.DisposeAsync();
        }
        if (document is not null)
        {
            await document.DisposeAsync();
        }
        if (runtime is not null)
        {
            await runtime.State.SuspendAsync();
            await runtime.Browser.SuspendAsync();
        }
    }

    private FileViewerRuntime? runtime;
    private FileDocument? document;
    private IPluginRegistration? selection;
    private long selectionRevision;
    private bool started;
    private Task start = Task.CompletedTask;
}
