using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Keeps the computer awake through an agent's hosted stdio phase on macOS.</summary>
/// <remarks>
/// <para>
/// <c>NSProcessInfo.beginActivityWithOptions:reason:</c> carries
/// <c>NSActivityIdleSystemSleepDisabled</c> (1048576), which keeps the system from idle sleep
/// while the activity is held.  Display sleep and the lock screen stay beyond this activity's reach.
/// </para>
/// <para>
/// The token is retained deliberately: a token released by a pool drain would silently end
/// the assertion.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacIdleSleepActivity : IIdleSleepActivity
{
    /// <summary>`NSActivityIdleSystemSleepDisabled` from Foundation.</summary>
    private const ulong IdleSystemSleepDisabled = 1 << 20;

    /// <summary>Guards the token against a hold or release racing on two threads.</summary>
    private readonly object gate = new();
    /// <summary>The retained activity token, or zero when nothing is held.</summary>
    private nint token;

    /// <inheritdoc />
    public bool IsSupported => true;

    /// <inheritdoc />
    public void Hold(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        lock (gate)
        {
            // Holds do not nest: a second Hold while one is held does nothing, and a single
            // Release ends it however many Holds came before.
            if (token != 0)
            {
                return;
            }

            nint pool = MacOsObjectiveC.PushAutoreleasePool();
            try
            {
                nint info = MacOsObjectiveC.Send(MacOsObjectiveC.Class("NSProcessInfo"), MacOsObjectiveC.Selector("processInfo"));
                if (info == 0)
                {
                    // Nothing is held, so token stays zero and Release does nothing.
                    return;
                }

                nint activity = MacOsObjectiveC.Send(info, MacOsObjectiveC.Selector("beginActivityWithOptions:reason:"), IdleSystemSleepDisabled, MacOsObjectiveC.AutoreleasedString(reason));
                if (activity != 0)
                {
                    // Retained before the pool drains it below.
                    token = MacOsObjectiveC.Send(activity, MacOsObjectiveC.Selector("retain"));
                }
            }
            finally
            {
                MacOsObjectiveC.PopAutoreleasePool(pool);
            }
        }
    }

    /// <inheritdoc />
    public void Release()
    {
        lock (gate)
        {
            if (token == 0)
            {
                return;
            }

            nint pool = MacOsObjectiveC.PushAutoreleasePool();
            try
            {
                nint info = MacOsObjectiveC.Send(MacOsObjectiveC.Class("NSProcessInfo"), MacOsObjectiveC.Selector("processInfo"));
                if (info != 0)
                {
                    // The activity is ended before the retain from Hold is balanced.
                    MacOsObjectiveC.Send(info, MacOsObjectiveC.Selector("endActivity:"), token);
                }

                MacOsObjectiveC.Send(token, MacOsObjectiveC.Selector("release"));
                // Zeroed so a later Hold begins a new activity.
                token = 0;
            }
            finally
            {
                MacOsObjectiveC.PopAutoreleasePool(pool);
            }
        }
    }
}
