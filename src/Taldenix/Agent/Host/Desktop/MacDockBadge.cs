/*
 * Shows the unread count on the running application's Dock tile by sending Objective-C messages,
 * and asks once for notification permission so that macOS displays the badge. Show hands the label
 * to the main thread, logs only when the count changes, and on the first positive count starts the
 * permission request without awaiting it. Missing native entry points end the call quietly.
 */
using System.Globalization;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Infrastructure;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>The unread count in the Dock, through the running application's Dock tile.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacDockBadge(ILogger logger) : IDockBadge
{
    /// <summary>
    /// Set to 1 by the first positive count; the exchange lets exactly one caller start the
    /// permission request.
    /// </summary>
    private int authorizationStarted;
    /// <summary>
    /// Starts at -1 so that the first non-negative count always differs and is logged.
    /// </summary>
    private int shownCount = -1;

    public void Show(int count)
    {
        try
        {
            var application = MacOsObjectiveC.Send(MacOsObjectiveC.Class("NSApplication"), MacOsObjectiveC.Selector("sharedApplication"));
            if (application == IntPtr.Zero) return;
            var tile = MacOsObjectiveC.Send(application, MacOsObjectiveC.Selector("dockTile"));
            if (tile == IntPtr.Zero) return;
            // The label is set on the main thread.
            var label = count > 0 ? MacOsObjectiveC.AutoreleasedString(count.ToString(CultureInfo.InvariantCulture)) : IntPtr.Zero;
            MacOsObjectiveC.Send(tile, MacOsObjectiveC.Selector("performSelectorOnMainThread:withObject:waitUntilDone:"), MacOsObjectiveC.Selector("setBadgeLabel:"), label, false);
            if (Interlocked.Exchange(ref shownCount, count) != count) logger.Information("Dock badge label set to {BadgeLabel} for {UnreadCount} unread sessions", count > 0 ? count.ToString(CultureInfo.InvariantCulture) : "none", count);
            if (count > 0 && Interlocked.Exchange(ref authorizationStarted, 1) == 0) _ = AuthorizeAsync();
        }
        catch (Exception error) when (error is EntryPointNotFoundException or DllNotFoundException)
        {
        }
    }

    private async Task AuthorizeAsync()
    {
        var result = await MacOsSystemNotifications.AuthorizeBadgeAsync().ConfigureAwait(false);
        if (result is null)
        {
            logger.Information("Badge permission was not requested: this run has no application bundle");
            return;
        }
        logger.Information("Notification authorization requested with options {AuthorizationOptions}: granted {Granted}, badge setting {BadgeSetting}, error {AuthorizationError}", new object[] { "badge, alert", result.Granted, result.BadgeSetting, result.Error ?? "none" });
        // As the log texts read, 0 means the record lacks the badge option, and any value other
        // than 0 or 2 means the badge is switched off.
        if (result.BadgeSetting == 0)
            logger.Warning("macOS hides the Dock badge: Taldenix's notification record has no badge option (badge setting {BadgeSetting}). macOS keeps the options of the first permission request, so the record must be reset before macOS asks for badges.", result.BadgeSetting);
        else if (result.BadgeSetting != 2)
            logger.Warning("macOS hides the Dock badge: Badge app icon is off for Taldenix in System Settings, Notifications (badge setting {BadgeSetting})", result.BadgeSetting);
    }
}
