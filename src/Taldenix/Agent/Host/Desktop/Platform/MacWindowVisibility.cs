using System.Diagnostics;

using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Infrastructure;

using static Taldenix.Agent.Host.Infrastructure.MacOsObjectiveC;

namespace Taldenix.Agent.Host.Desktop.Platform;

// Reads NSApplication.occlusionState on demand to tell whether any part of the application
// is on screen, and keeps the latest sample with the time it was taken.
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacWindowVisibility : IWindowVisibility
{
    /// <summary>
    /// A record so the visibility flag and its timestamp are published together as one reference;
    /// readers never see a flag from one sample with the time of another.
    /// </summary>
    private sealed record Sample(bool Visible, long SampledAt);

    // NSApplicationOcclusionStateVisible, set when any part of the application is on screen.
    private const nuint VisibleFlag = (nuint)(1 << 1);
    private readonly nint application = Class("NSApplication");
    private readonly nint sharedApplication = Selector("sharedApplication");
    private readonly nint occlusionState = Selector("occlusionState");
    private Sample? last;

    // Called on the UI thread; stores the current occlusion state with its timestamp.
    public void SampleOnUiThread()
    {
        nuint occlusion = SendNUInt(
            Send(application, sharedApplication), occlusionState);
        // Volatile.Write pairs with the Volatile.Read in Last, so a reader on another thread sees
        // a fully built sample.
        Volatile.Write(ref last, new Sample(
            (occlusion & VisibleFlag) != 0, Stopwatch.GetTimestamp()));
    }

    /// <summary>
    /// Null until SampleOnUiThread has run once; SampledAt is in Stopwatch ticks, comparable only
    /// with Stopwatch.GetTimestamp.
    /// </summary>
    public (bool Shown, long At)? Last
    {
        get
        {
            Sample? sample = Volatile.Read(ref last);
            return sample is null ? null : (sample.Visible, sample.SampledAt);
        }
    }
}
