/*
 * Mounts one plugin surface inside an Avalonia content control and tracks when it is ready and how
 * it is torn down. SurfaceMount is a small latch: its Mounted task completes once Rendered has
 * been called and every initialization handle taken before completion has been disposed.
 * SurfaceHost runs Mount once on the UI thread, holds a generation invocation from entry until the
 * first completed arrange or a failure, and reports the outcome through its Mounted task. A
 * failure during creation or layout is stored in the shared failure store and replaced by a report
 * panel, and DisposeAsync cancels the surface token and disposes the surface's logical tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A mount reported exactly once: after rendering, and once every
/// initialization begun before then has ended.
/// </summary>
public sealed class SurfaceMount
{
    private readonly object gate = new();
    /// <summary>
    /// Continuations run asynchronously so code awaiting Mounted does not run inline inside
    /// Rendered, a handle's Dispose, or whatever call completed it.
    /// </summary>
    private readonly TaskCompletionSource mounted = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private bool rendered;
    private int initializing;

    public Task Mounted => mounted.Task;

    public IDisposable BeginInitialization()
    {
        lock (gate)
        {
            // Once the task has completed no count is kept, so a late caller gets a handle whose
            // disposal does nothing.
            if (mounted.Task.IsCompleted)
            {
                return Released.Instance;
            }

            ++initializing;
        }
        return new Initialization(this);
    }

    public void Rendered()
    {
        lock (gate)
        {
            rendered = true;
        }
        Settle();
    }

    /// <summary>
    /// Readiness is read under the lock but the task is set outside it; TrySetResult makes repeated
    /// calls from Rendered and from every handle disposal harmless, so only the first call that
    /// finds rendered true and the count at zero completes the task.
    /// </summary>
    private void Settle()
    {
        var ready = false;
        lock (gate)
        {
            ready = rendered && initializing == 0;
        }

        if (ready)
        {
            mounted.TrySetResult();
        }
    }

    private sealed class Initialization : IDisposable
    {
        private SurfaceMount? current;

        public Initialization(SurfaceMount owner)
        {
            current = owner;
        }

        public void Dispose()
        {
            // Exchange makes disposal one-shot: a second Dispose finds null and leaves the count
            // alone, so it cannot drop below zero.
            var owner = Interlocked.Exchange(ref current, null);
            if (owner is null)
            {
                return;
            }
            lock (owner.gate)
            {
                --owner.initializing;
            }
            owner.Settle();
        }
    }

    private sealed class Released : IDisposable
    {
        internal static readonly Released Instance = new();

        public void Dispose()
        {
        }
    }
}

/// <summary>One cleanup that reported failure, with the control and the exception it raised.</summary>
public sealed record SurfaceCleanupFailure(
    string ControlType,
    string ExceptionType,
    string ExceptionText);

/// <summary>Shows a plugin's content, and nothing else mounts it.</summary>
public sealed class SurfaceHost : ContentControl, IAsyncDisposable
{
    private readonly PluginGenerationLifetime generation;
    private readonly string surfaceId;
    private readonly bool forReadiness;
    private Func<CancellationToken, Control>? create;
    private readonly Func<PluginSurfaceFailure, Control> failureContent;
    private readonly PluginSurfaceFailures failures;
    /// <summary>
    /// Linked to the generation's lifetime, so the token handed to create is cancelled either when
    /// the generation ends or when this host closes.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly TaskCompletionSource<bool> mounted = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Held from a successful TryEnter until FinishMount disposes it, and used as the invocation id
    /// in log records meanwhile.
    /// </summary>
    private PluginGenerationLifetime.Invocation? mounting;
    private Control? surface;
    private Task? closing;
    /// <summary>
    /// Set only after the generation accepted ownership, which decides whether CloseAsync has
    /// anything to release.
    /// </summary>
    private bool owned;
    /// <summary>
    /// Set on the first layout exception so a later arrange cannot report success and a second
    /// exception does not post a second failure panel.
    /// </summary>
    private bool failing;

    public SurfaceHost(
        PluginGenerationLifetime generation,
        string surfaceId,
        Func<CancellationToken, Control> create,
        Func<PluginSurfaceFailure, Control> failureContent,
        PluginSurfaceFailures failures,
        bool forReadiness = false)
    {
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentException.ThrowIfNullOrWhiteSpace(surfaceId);
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(failureContent);
        ArgumentNullException.ThrowIfNull(failures);
        this.generation = generation;
        this.surfaceId = surfaceId;
        this.create = create;
        this.failureContent = failureContent;
        this.failures = failures;
        this.forReadiness = forReadiness;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(generation.Lifetime);
    }

    /// <summary>
    /// Lets this subclass use the ContentControl theme instead of looking one up under its own
    /// type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ContentControl);

    /// <summary>A surface that could not mount showed its own report instead, and returns false.</summary>
    public Task<bool> Mounted => mounted.Task;

    /// <summary>
    /// The content created, shown, and accounted before the mount returns,
    /// and a failure shows its own danger content in its place instead of
    /// taking the host down with it.
    /// </summary>
    public void Mount()
    {
        Dispatcher.UIThread.VerifyAccess();
        var create = this.create
            ?? throw new InvalidOperationException("A surface host mounts once. Create a new host.");
        // Clearing the factory makes a second Mount throw above instead of creating a second
        // surface.
        this.create = null;

        // A failure stored earlier for this generation and surface id is shown again without
        // entering the generation or calling create.
        if (failures.TryGet(generation.GenerationId, surfaceId, out var recorded))
        {
            Content = failureContent(recorded);
            mounted.TrySetResult(false);
            return;
        }

        if (!generation.TryEnter(PublishedPluginSurface.MountKind(forReadiness), out mounting))
        {
            // Torn down under the caller, owning nothing of it.
            mounted.TrySetResult(false);
            return;
        }

        // Ownership refused: FinishMount disposes the invocation just entered and reports false,
        // and owned stays false.
        if (!generation.TryOwnResource(this))
        {
            FinishMount(false);
            return;
        }
        owned = true;

        try
        {
            surface = create(lifetime.Token);
            Content = surface;
        }
        catch (Exception error)
        {
            Fail(error);
            return;
        }

        // Mounted stays pending here; it completes true in ArrangeOverride after the first arrange
        // that ends without an exception.
        generation.Record(
            LogEventLevel.Verbose, "Surface", "SurfaceHost", "Mount", "Entered",
            invocationId: mounting?.Id);
    }

    /// <summary>
    /// WaitAsync only stops this caller waiting when the token is cancelled; a release already
    /// started keeps running.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellationToken = default)
        => owned
            ? generation.ReleaseOwnedResourceAsync(this).AsTask().WaitAsync(cancellationToken)
            : Task.CompletedTask;

    public ValueTask DisposeAsync()
        => new(Dispatcher.UIThread.InvokeAsync(() => closing ??= CloseCoreAsync()));

    protected override Size MeasureOverride(Size availableSize)
    {
        try
        {
            return base.MeasureOverride(availableSize);
        }
        catch (Exception error) when (surface is not null && closing is null)
        {
            FailAfterLayout(error);
            return default;
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        try
        {
            var result = base.ArrangeOverride(finalSize);
            if (surface is not null && closing is null && !failing)
            {
                // FinishMount uses TrySetResult, so only the first completed arrange reports true;
                // later arranges find mounting already null.
                FinishMount(true);
            }
            return result;
        }
        catch (Exception error) when (surface is not null && closing is null)
        {
            FailAfterLayout(error);
            return finalSize;
        }
    }

    /// <summary>
    /// An exception escaping a layout pass hands mount ownership back
    /// first; the replacement failure panel is then posted as ordinary UI
    /// work after the current pass.
    /// </summary>
    private void FailAfterLayout(Exception error)
    {
        if (failing)
        {
            return;
        }
        failing = true;
        FinishMount(false);
        // The posted work checks closing because DisposeAsync may have cleared Content before it
        // runs; Fail then calls FinishMount again, which does nothing the second time.
        Dispatcher.UIThread.Post(() =>
        {
            if (closing is null)
            {
                Fail(error);
            }
        });
    }

    private void Fail(Exception error)
    {
        var failure = PluginSurfaceFailure.From(generation, surfaceId, error);
        // Storing the failure is what makes a later host for the same generation and surface id
        // show this report straight away from Mount.
        failures.Record(failure);
        generation.Record(
            LogEventLevel.Error, "Surface", "SurfaceHost", "Mount", "Failed",
            mounting?.Id, 0d, error);
        Content = failureContent(failure);
        FinishMount(false);
    }

    private void FinishMount(bool success)
    {
        mounting?.Dispose();
        mounting = null;
        mounted.TrySetResult(success);
    }

    private async Task CloseCoreAsync()
    {
        // Resolves a still-pending Mounted as false and releases the invocation before anything is
        // torn down.
        FinishMount(false);
        // Cancelling before disposal lets the surface's work see its token cancelled while its
        // controls still exist.
        await lifetime.CancelAsync();
        var child = surface;
        surface = null;
        Content = null;
        var failed = new List<SurfaceCleanupFailure>();
        if (child is not null)
        {
            // Reversing the self-first walk disposes descendants before the controls that contain
            // them and the root surface last; a control that is both async and sync disposable
            // gets only DisposeAsync.
            foreach (var node in child.GetSelfAndLogicalDescendants().Reverse())
            {
                try
                {
                    if (node is IAsyncDisposable asynchronous)
                    {
                        await asynchronous.DisposeAsync();
                    }
                    else if (node is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
                catch (Exception error)
                {
                    // One failing control does not stop the walk; each failure is collected and
                    // reported after every node has been tried.
                    failed.Add(new SurfaceCleanupFailure(
                        node.GetType().FullName ?? node.GetType().Name,
                        error.GetType().FullName ?? error.GetType().Name,
                        error.ToString()));
                }
            }
        }
        lifetime.Dispose();
        // Kept even when the close then reports it, so a caller can read
        // which controls leaked resources rather than only that some did.
        CleanupFailures = failed;
        if (failed.Count != 0)
        {
            foreach (var item in failed)
            {
                generation.Record(
                    LogEventLevel.Error,
                    "Surface",
                    "SurfaceHost",
                    "Dispose",
                    "Failed",
                    errorType: item.ExceptionType,
                    errorDetails: $"Control {item.ControlType}");
            }
            // Each failure is logged with its control type before one exception gives the count;
            // since the close task is cached, every DisposeAsync caller sees this same exception.
            throw new InvalidOperationException(
                $"Plugin surface cleanup reported {failed.Count} failure(s).");
        }
        generation.Record(
            LogEventLevel.Verbose, "Surface", "SurfaceHost", "Dispose", "Settled");
    }

    /// <summary>Empty unless the last close reported cleanup failures.</summary>
    public IReadOnlyList<SurfaceCleanupFailure> CleanupFailures { get; private set; } =
        Array.Empty<SurfaceCleanupFailure>();
}
