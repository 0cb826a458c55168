using System.Runtime.InteropServices;
using Taldenix.Agent.Host.Core.Agent;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Takes an application that opened a window behind the agent back to the front.</summary>
/// <remarks>
/// <para>
/// An application the agent launches can take the screen from this one.  The keeper watches
/// <c>NSWorkspaceDidActivateApplicationNotification</c>, which the system posts for every
/// activation, including a user's own switch.
/// </para>
/// <para>
/// A user's switch is the one that must be left alone, so the keeper reacts only when this
/// process was the one on screen, the run is being watched, and the application that took the
/// screen belongs to something the agent launched - a change that did not originate from the
/// agent moves nothing.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacForegroundKeeper : IForegroundKeeper, IAsyncDisposable
{
    /// <summary>The options that keep an activation from dragging other applications in with it.</summary>
    private const nuint IgnoringOtherApplications = 1 << 1;

    /// <summary>Whichever keeper is watching, named by the callback, which a block hands back without any state.</summary>
    private static MacForegroundKeeper? watching;

    /// <summary>The delegate behind the block, held so that it is never collected.</summary>
    private static readonly Activated ActivatedCallback = OnActivated;

    /// <summary>Guards the observation against a reaction that runs on another thread.</summary>
    private readonly object gate = new();

    /// <summary>The process of the application most recently seen on screen.</summary>
    private int lastActivated;

    /// <summary>The observation, held so that it can be released again.</summary>
    private IntPtr observer;

    /// <summary>The agent run whose launches a window may belong to.</summary>
    private readonly AgentRunForeground runs;

    /// <summary>Where a reaction that failed is written down, because the notification code has no way to surface it.</summary>
    private readonly ILogger logger;

    /// <summary>The block that forwards a notification to <see cref="ActivatedCallback"/>.</summary>
    private static readonly Lazy<IntPtr> ActivatedBlock = new(() => MacOsObjectiveC.GlobalBlock(Marshal.GetFunctionPointerForDelegate(ActivatedCallback)));

    /// <summary>The keeper for the application the foreground belongs to.</summary>
    public MacForegroundKeeper(AgentRunForeground runs, ILogger logger)
    {
        this.runs = runs;
        this.logger = logger;
    }

    /// <inheritdoc />
    public bool IsSupported => true;

    /// <inheritdoc />
    /// <remarks>Observes <c>NSWorkspaceDidActivateApplicationNotification</c>.</remarks>
    public void Start()
    {
        lock (gate)
        {
            // A second Start while observing returns, so each activation is never delivered twice.
            if (observer != IntPtr.Zero)
            {
                return;
            }

            // The string and the observer token below come back autoreleased; the pool drains them here.
            IntPtr pool = MacOsObjectiveC.PushAutoreleasePool();
            try
            {
                IntPtr workspace = MacOsObjectiveC.Send(MacOsObjectiveC.Class("NSWorkspace"), MacOsObjectiveC.Selector("sharedWorkspace"));
                IntPtr center = MacOsObjectiveC.Send(workspace, MacOsObjectiveC.Selector("notificationCenter"));
                // A send to a zero receiver returns zero, so a missing workspace leaves center
                // zero too. Returning here leaves observer zero, so a later Start can try again.
                if (workspace == IntPtr.Zero || center == IntPtr.Zero)
                {
                    logger.Warning("The application cannot watch which application is on screen: NSWorkspace is unavailable.");
                    return;
                }

                // Seeded with the current front process so the first activation can tell whether
                // this process was on screen; left at zero, the first takeover would be ignored.
                lastActivated = ProcessIdOf(MacOsObjectiveC.Send(workspace, MacOsObjectiveC.Selector("frontmostApplication")));

                // Visible before the observer is added, so that a notification delivered right away finds its keeper.
                watching = this;
                // A null queue makes the center run the block on whichever thread posts the
                // notification, which is why OnScreenTaken takes the gate before touching
                // lastActivated.
                observer = MacOsObjectiveC.Send(
                    center,
                    MacOsObjectiveC.Selector("addObserverForName:object:queue:usingBlock:"),
                    MacOsObjectiveC.AutoreleasedString("NSWorkspaceDidActivateApplicationNotification"),
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ActivatedBlock.Value);

                // The observer token is autoreleased: it is retained rather than dropped with the pool.
                if (observer != IntPtr.Zero)
                {
                    observer = MacOsObjectiveC.Send(observer, MacOsObjectiveC.Selector("retain"));
                }
            }
            finally
            {
                MacOsObjectiveC.PopAutoreleasePool(pool);
            }
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// The notification center is process-global, so the observation is released rather than
    /// left to fall, which would call back into a keeper that no longer exists.
    /// </remarks>
    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (observer == IntPtr.Zero)
            {
                return ValueTask.CompletedTask;
            }

            // AppKit autoreleases what its removal hands back, which nothing else would drain.
            IntPtr pool = MacOsObjectiveC.PushAutoreleasePool();
            try
            {
                IntPtr workspace = MacOsObjectiveC.Send(MacOsObjectiveC.Class("NSWorkspace"), MacOsObjectiveC.Selector("sharedWorkspace"));
                IntPtr center = MacOsObjectiveC.Send(workspace, MacOsObjectiveC.Selector("notificationCenter"));
                if (center != IntPtr.Zero)
                {
                    MacOsObjectiveC.Send(center, MacOsObjectiveC.Selector("removeObserver:"), observer);
                }

                // Balances the retain taken in Start; it runs even when the center cannot be
                // reached.
                MacOsObjectiveC.Send(observer, MacOsObjectiveC.Selector("release"));
            }
            finally
            {
                MacOsObjectiveC.PopAutoreleasePool(pool);
            }

            // Zeroed so a second DisposeAsync returns at once and Start may observe again.
            observer = IntPtr.Zero;

            // Another keeper may already own the slot, watched by its own observation rather than this one's removal.
            if (ReferenceEquals(watching, this))
            {
                watching = null;
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>Delivers one notification to the keeper it is for.</summary>
    /// <param name="block">The block the notification was delivered through, carrying no state here.</param>
    /// <param name="notification">The <c>NSNotification</c> the center posted, owned by the center for the duration of the block.</param>
    private static void OnActivated(IntPtr block, IntPtr notification)
    {
        // Nothing may escape into Cocoa, which would unwind through its frames.
        try
        {
            // A notification arriving after disposal finds the slot empty and does nothing.
            watching?.OnScreenTaken(notification);
        }
        catch (Exception error)
        {
            try
            {
                watching?.Report(error);
            }
            catch (Exception)
            {
                // The keeper may be disposed by now; there is nothing left to do with the failure.
            }
        }
    }

    /// <summary>Writes a failed reaction down, because this code runs on a thread with nowhere to throw.</summary>
    private void Report(Exception error)
    {
        logger.Error(error, "The application could not decide whether to take the screen back from another application.");
    }

    /// <summary>Takes the screen back when the window that displaced it belongs to a run this agent started.</summary>
    /// <param name="notification">The <c>NSNotification</c> AppKit posted, which this agent borrows for the call.</param>
    /// <remarks>
    /// Any window taking the space emits the notification, including one the operator opens
    /// himself; the checks below decide which of them this may acknowledge.
    /// </remarks>
    private void OnScreenTaken(IntPtr notification)
    {
        // Every intermediate object below is autoreleased; the pool is drained before returning, so nothing here outlives it without a retain.
        IntPtr pool = MacOsObjectiveC.PushAutoreleasePool();
        try
        {
            IntPtr userInfo = MacOsObjectiveC.Send(notification, MacOsObjectiveC.Selector("userInfo"));
            IntPtr application = MacOsObjectiveC.Send(userInfo, MacOsObjectiveC.Selector("objectForKey:"), MacOsObjectiveC.AutoreleasedString("NSWorkspaceApplicationKey"));
            int activator = ProcessIdOf(application);

            // Read inside the critical section, because every later call on this observation is guarded as well and a reaction runs on the notification thread.
            int previous;
            lock (gate)
            {
                previous = lastActivated;
                // Every activation moves this, including ignored ones. Example: this process is
                // 500 and in front; 812 activates and previous is 500, so it is checked; if 900
                // then activates, previous is 812 and nothing happens.
                lastActivated = activator;
            }

            int self = Environment.ProcessId;
            // Zero means delivery supplied no application; an activation of this process only
            // records it.
            if (activator <= 0 || activator == self || previous != self || !runs.Watching)
            {
                return;
            }

            // Only an application that a run of this agent launched is taken back from.
            if (!runs.TakeReclaim(activator, PosixInterop.GetSessionId(activator)))
            {
                return;
            }

            IntPtr current = MacOsObjectiveC.Send(MacOsObjectiveC.Class("NSRunningApplication"), MacOsObjectiveC.Selector("currentApplication"));

            // `BOOL` is one byte here, and a declared `bool` return is a four-byte `int` the ABI only defines the low byte of.
            if (current != IntPtr.Zero && MacOsObjectiveC.SendBool(current, MacOsObjectiveC.Selector("activateWithOptions:"), IgnoringOtherApplications) != 0)
            {
                logger.Information("The application took the screen back from process {ProcessId}, which an agent run opened.", activator);
                return;
            }

            // After a refusal lastActivated holds the other process, so later activations are
            // ignored until this process is in front again.
            logger.Warning("macOS refused to give the screen back from process {ProcessId}, which an agent run opened.", activator);
        }
        finally
        {
            MacOsObjectiveC.PopAutoreleasePool(pool);
        }
    }

    /// <summary>The process identifier of an <c>NSRunningApplication</c>, or zero when delivery did not supply one.</summary>
    private static int ProcessIdOf(IntPtr application) =>
        application == IntPtr.Zero
            ? 0
            : MacOsObjectiveC.SendInt(application, MacOsObjectiveC.Selector("processIdentifier"));

    /// <summary>The signature of the block the center hands to a delivery.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Activated(IntPtr block, IntPtr notification);
}
