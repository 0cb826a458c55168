/*
 * Posts macOS user notifications by sending Objective-C messages to the UserNotifications
 * framework at runtime. NotifyAsync moves the work onto the thread pool, and Submit runs one post
 * per instance at a time: it asks for authorization, builds a content object and request, and adds
 * the request. Each native call finishes through a completion block whose static callback
 * completes the TaskCompletionSource most recently stored in a static field, while the caller
 * blocks on that source under a per-kind static lock. A runtime-created delegate class, set up
 * once per process, lets notifications show while the app is in the foreground.
 * AuthorizeBadgeAsync follows the same authorization path and then reads the badge setting.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Posts through <c>UserNotifications</c> (<c>UNUserNotificationCenter</c>):
/// each call requests user authorization, then adds the request. Needs the
/// framework built into every supported macOS release; presenting a
/// notification while the application is in the foreground is enabled by a
/// delegate so the user sees it regardless.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacOsSystemNotifications : ISystemNotificationTransport
{
    // The options Authorization requests: UNAuthorizationOptionBadge | Alert.
    internal const string RequestedOptions = "badge, alert";

    // UNNotificationPresentationOptionBanner(16) | List(8).
    internal const nuint ForegroundPresentation = 24;

    /// <summary>
    /// Name of the runtime class that AttachDelegate allocates and registers; registration runs
    /// only while delegateInstance is still zero.
    /// </summary>
    internal const string DelegateClassName = "TaldenixNotificationCenterDelegate";

    /// <summary>
    /// Loaded through Framework before any class lookup by name, so the UserNotifications classes
    /// exist in the runtime when Class("UNUserNotificationCenter") is asked for.
    /// </summary>
    private const string UserNotificationsFramework =
        "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";

    // UNAuthorizationOptionBadge(1) | Alert(4): badge authorization is
    // requested alongside alert authorization.
    private const nuint Authorization = 5;

    /// <summary>
    /// Static fields keep these managed delegates reachable for the whole process; a pointer from
    /// GetFunctionPointerForDelegate is valid only while its delegate is alive, and native code may
    /// call back at any time.
    /// </summary>
    private static readonly Authorized AuthorizedCallback = OnAuthorized;

    private static readonly Added AddedCallback = OnAdded;

    private static readonly WillPresent WillPresentCallback = OnWillPresent;

    private static readonly SettingsRead SettingsReadCallback = OnSettingsRead;

    /// <summary>
    /// Built once per process from the callback pointer and then reused as the completion handler
    /// for every request; Lazy's default thread-safe mode yields a single block even on concurrent
    /// first use.
    /// </summary>
    private static readonly Lazy<nint> AuthorizedBlock = new(
        () => MacOsObjectiveC.GlobalBlock(Marshal.GetFunctionPointerForDelegate(AuthorizedCallback)));

    private static readonly Lazy<nint> AddedBlock = new(
        () => MacOsObjectiveC.GlobalBlock(Marshal.GetFunctionPointerForDelegate(AddedCallback)));

    private static readonly Lazy<nint> SettingsReadBlock = new(
        () => MacOsObjectiveC.GlobalBlock(Marshal.GetFunctionPointerForDelegate(SettingsReadCallback)));

    /// <summary>
    /// First forced in Authorize; the library handle is never freed.
    /// </summary>
    private static readonly Lazy<nint> Framework = new(
        () => NativeLibrary.Load(UserNotificationsFramework));

    /// <summary>
    /// Guards the check and creation of delegateInstance so two threads cannot both register the
    /// class.
    /// </summary>
    private static readonly Lock DelegateGate = new();

    /// <summary>
    /// Held for the whole wait in Authorize, so one authorization request is pending at a time
    /// across all instances.
    /// </summary>
    private static readonly Lock AuthorizationGate = new();

    private static readonly Lock SettingsGate = new();

    private static readonly Lock AdditionGate = new();

    /// <summary>
    /// Written with Volatile.Write before the native call and read with Volatile.Read in the
    /// callback, which can run on another thread.
    /// </summary>
    private static TaskCompletionSource<(bool Granted, string? Error)>? authorization;

    private static TaskCompletionSource<long?>? addition;

    private static TaskCompletionSource<long>? badgeSetting;

    /// <summary>
    /// Zero until AttachDelegate builds the instance; read and written only under DelegateGate.
    /// </summary>
    private static nint delegateInstance;

    /// <summary>
    /// Serializes Submit calls on one instance; separate instances share only the static gates.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public Task<NotificationResult> NotifyAsync(
        SystemNotification notification,
        CancellationToken cancellationToken = default)
    {
        // Checked before Task.Run, so a null argument throws to the caller directly instead of
        // coming back inside the task.
        ArgumentNullException.ThrowIfNull(notification);

        // CancellationToken.None means the task always starts; Submit observes the token itself,
        // and cancellation surfaces as OperationCanceledException from gate.Wait, Task.Wait or
        // ThrowIfCancellationRequested.
        return Task.Run(
            () => Submit(notification.Title, notification.Body, cancellationToken),
            CancellationToken.None);
    }

    /// <summary>
    /// Releases only the per-instance semaphore; the static blocks, delegate instance and framework
    /// handle stay for the process.
    /// </summary>
    public void Dispose() => gate.Dispose();

    /// <summary>
    /// Requests alert and badge authorization, then reads the badge setting,
    /// so a caller learns what the OS will allow before anything asks. Null
    /// when the run has no application bundle to hold authorization.
    /// </summary>
    internal static Task<BadgeAuthorization?> AuthorizeBadgeAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () =>
            {
                // Null here means Authorize found no main bundle or no bundle identifier.
                if (Authorize(cancellationToken) is not { } answer)
                {
                    return null;
                }

                // The badge setting is read whether or not authorization was granted, so a denial
                // still reports what the OS holds.
                return new BadgeAuthorization(
                    answer.Granted,
                    answer.Error,
                    BadgeSetting: ReadBadgeSetting(cancellationToken));
            },
            CancellationToken.None);
    }

    /// <summary>
    /// Returns null without asking the OS when there is no bundle identifier; otherwise it blocks
    /// until OnAuthorized completes the stored source.
    /// </summary>
    private static (bool Granted, string? Error)? Authorize(CancellationToken cancellationToken)
    {
        using var authorizing = AuthorizationGate.EnterScope();

        // Forces the framework load so the class lookups below resolve.
        _ = Framework.Value;
        // Objects autoreleased inside this call are drained by the matching pop in the finally
        // block, on every exit path.
        var pool = MacOsObjectiveC.PushAutoreleasePool();

        try
        {
            var bundle = MacOsObjectiveC.Send(
                MacOsObjectiveC.Class("NSBundle"),
                MacOsObjectiveC.Selector("mainBundle"));
            // Skips sending to a nil bundle and treats it like a missing identifier.
            var identifier = bundle == nint.Zero
                ? nint.Zero
                : MacOsObjectiveC.Send(bundle, MacOsObjectiveC.Selector("bundleIdentifier"));

            if (identifier == nint.Zero)
            {
                return null;
            }

            var center = MacOsObjectiveC.Send(
                MacOsObjectiveC.Class("UNUserNotificationCenter"),
                MacOsObjectiveC.Selector("currentNotificationCenter"));
            // The delegate is attached before the first authorization request and on every later
            // call, where it returns early.
            AttachDelegate(center);

            // Land as the current grant even when one is still pending, so a
            // notification posted a moment later is never dropped.
            var answer = new TaskCompletionSource<(bool Granted, string? Error)>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Volatile.Write(ref authorization, answer);

            MacOsObjectiveC.Send(
                center,
                MacOsObjectiveC.Selector("requestAuthorizationWithOptions:completionHandler:"),
                Authorization,
                AuthorizedBlock.Value);
            // Throws OperationCanceledException if the token fires before the answer; Result below
            // does not block because the task has already completed.
            answer.Task.Wait(cancellationToken);

            return answer.Task.Result;
        }
        finally
        {
            MacOsObjectiveC.PopAutoreleasePool(pool);
        }
    }

    /// <summary>
    /// Returns the raw UNNotificationSetting value, for example 2 to match
    /// BadgeAuthorization.Enabled or 0 for NotSupported; it relies on Authorize having already
    /// loaded the framework.
    /// </summary>
    private static long ReadBadgeSetting(CancellationToken cancellationToken)
    {
        // Its own gate, so a pending read never blocks authorization.
        using var reading = SettingsGate.EnterScope();

        var pool = MacOsObjectiveC.PushAutoreleasePool();

        try
        {
            var center = MacOsObjectiveC.Send(
                MacOsObjectiveC.Class("UNUserNotificationCenter"),
                MacOsObjectiveC.Selector("currentNotificationCenter"));

            var setting = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
            Volatile.Write(ref badgeSetting, setting);

            MacOsObjectiveC.Send(
                center,
                MacOsObjectiveC.Selector("getNotificationSettingsWithCompletionHandler:"),
                SettingsReadBlock.Value);
            setting.Task.Wait(cancellationToken);

            return setting.Task.Result;
        }
        finally
        {
            MacOsObjectiveC.PopAutoreleasePool(pool);
        }
    }

    private NotificationResult Submit(string title, string body, CancellationToken cancellationToken)
    {
        gate.Wait(cancellationToken);

        try
        {
            // Authorization is requested on every post. A null answer maps to Unsupported, and a
            // refusal maps to Denied, with the error text appended when the OS gave one.
            if (Authorize(cancellationToken) is not { } answer)
            {
                return new NotificationResult(
                    NotificationStatus.Unsupported,
                    "System notifications need the application bundle; this run has none.");
            }

            if (!answer.Granted)
            {
                return new NotificationResult(
                    NotificationStatus.Denied,
                    answer.Error is null
                        ? "The user has not allowed notifications from Taldenix."
                        : "The user has not allowed notifications from Taldenix (NSError " + answer.Error + ").");
            }

            // Authorization is asynchronous; do not start the add once the
            // item is gone, or a notification appears after being withdrawn.
            cancellationToken.ThrowIfCancellationRequested();

            var pool = MacOsObjectiveC.PushAutoreleasePool();

            try
            {
                var center = MacOsObjectiveC.Send(
                    MacOsObjectiveC.Class("UNUserNotificationCenter"),
                    MacOsObjectiveC.Selector("currentNotificationCenter"));

                // alloc/init returns an owned object, which is why content is released explicitly
                // in the finally block instead of being left to the pool.
                var contentClass = MacOsObjectiveC.Class("UNMutableNotificationContent");
                var content = MacOsObjectiveC.Send(
                    MacOsObjectiveC.Send(contentClass, MacOsObjectiveC.Selector("alloc")),
                    MacOsObjectiveC.Selector("init"));

                try
                {
                    MacOsObjectiveC.Send(
                        content,
                        MacOsObjectiveC.Selector("setTitle:"),
                        MacOsObjectiveC.AutoreleasedString(title));
                    MacOsObjectiveC.Send(
                        content,
                        MacOsObjectiveC.Selector("setBody:"),
                        MacOsObjectiveC.AutoreleasedString(body));

                    // A fresh GUID per post keeps each request distinct, since a request with a
                    // reused identifier replaces the earlier one.
                    var identifier = MacOsObjectiveC.AutoreleasedString(Guid.NewGuid().ToString("D"));
                    // A nil trigger asks for immediate delivery.
                    var request = MacOsObjectiveC.Send(
                        MacOsObjectiveC.Class("UNNotificationRequest"),
                        MacOsObjectiveC.Selector("requestWithIdentifier:content:trigger:"),
                        identifier,
                        content,
                        nint.Zero);

                    // Entered only around the add, so a pending add does not hold up
                    // authorizations or settings reads.
                    using var adding = AdditionGate.EnterScope();

                    var outcome = new TaskCompletionSource<long?>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    Volatile.Write(ref addition, outcome);

                    MacOsObjectiveC.Send(
                        center,
                        MacOsObjectiveC.Selector("addNotificationRequest:withCompletionHandler:"),
                        request,
                        AddedBlock.Value);

                    // A null code means the add succeeded and maps to Posted; for example a code
                    // of 1 gives Failed with "OS notification error 1.".
                    return outcome.Task.GetAwaiter().GetResult() is { } code
                        ? new NotificationResult(NotificationStatus.Failed, "OS notification error " + code.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".")
                        : new NotificationResult(NotificationStatus.Posted);
                }
                finally
                {
                    // Balances the alloc above, and runs even when building or adding the request
                    // throws.
                    MacOsObjectiveC.Send(content, MacOsObjectiveC.Selector("release"));
                }
            }
            finally
            {
                MacOsObjectiveC.PopAutoreleasePool(pool);
            }
        }
        finally
        {
            // Released on every path, including cancellation and the early Unsupported or Denied
            // returns.
            gate.Release();
        }
    }

    // The callback is registered once per process (class pairs are never
    // freed) and lives under the same gate that reads it, so a concurrent
    // registration cannot read a half-created instance.
    private static void AttachDelegate(nint center)
    {
        using var attaching = DelegateGate.EnterScope();

        if (delegateInstance != nint.Zero)
        {
            return;
        }

        // Creates an NSObject subclass with no extra instance bytes, which exists only to carry
        // the willPresent method.
        var delegateClass = MacOsObjectiveC.AllocateClassPair(
            MacOsObjectiveC.Class("NSObject"),
            DelegateClassName,
            0);

        // The protocol lookup may return zero; the class is then registered without declared
        // conformance but still gets the method.
        var protocol = MacOsObjectiveC.Protocol("UNUserNotificationCenterDelegate");
        if (protocol != nint.Zero)
        {
            MacOsObjectiveC.AddProtocol(delegateClass, protocol);
        }

        // The type encoding reads as a void return, self, _cmd, two object arguments and a block
        // for the completion handler.
        MacOsObjectiveC.AddMethod(
            delegateClass,
            MacOsObjectiveC.Selector("userNotificationCenter:willPresentNotification:withCompletionHandler:"),
            Marshal.GetFunctionPointerForDelegate(WillPresentCallback),
            "v@:@@@?");
        MacOsObjectiveC.RegisterClassPair(delegateClass);

        // Kept in the static field and never released, so the delegate lives as long as the
        // process.
        delegateInstance = MacOsObjectiveC.Send(
            MacOsObjectiveC.Send(delegateClass, MacOsObjectiveC.Selector("alloc")),
            MacOsObjectiveC.Selector("init"));
        MacOsObjectiveC.Send(center, MacOsObjectiveC.Selector("setDelegate:"), delegateInstance);
    }

    /// <summary>
    /// A nonzero byte means granted; a non-null NSError becomes "domain code" text through
    /// ErrorText.
    /// </summary>
    private static void OnAuthorized(nint block, byte granted, nint error)
    {
        Volatile.Read(ref authorization)?.TrySetResult(
            (granted != 0, error == nint.Zero ? null : ErrorText(error)));
    }

    // Domain and code separate an OS refusal from a framework one; without
    // them a rejected add reads as a bare integer.
    private static string ErrorText(nint error)
    {
        // The domain goes through UTF8String, and a null result falls back to "unknown domain";
        // for example "UNErrorDomain" with code 1 yields "UNErrorDomain 1".
        var domain = Marshal.PtrToStringUTF8(
            MacOsObjectiveC.Send(
                MacOsObjectiveC.Send(error, MacOsObjectiveC.Selector("domain")),
                MacOsObjectiveC.Selector("UTF8String"))) ?? "unknown domain";
        // The signed NSInteger code is read through the unsigned send and cast back through nint,
        // so an all-ones value becomes -1 rather than a huge positive number.
        var code = (long)(nint)MacOsObjectiveC.SendNUInt(error, MacOsObjectiveC.Selector("code"));

        return domain + " " + code.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unlike OnAuthorized, only the numeric code is kept; null means the add succeeded.
    /// </summary>
    private static void OnAdded(nint block, nint error)
    {
        Volatile.Read(ref addition)?.TrySetResult(
            error == nint.Zero ? null : (long)(nint)MacOsObjectiveC.SendNUInt(error, MacOsObjectiveC.Selector("code")));
    }

    private static void OnSettingsRead(nint block, nint settings)
    {
        // Passes the raw badgeSetting enum value through unchanged.
        Volatile.Read(ref badgeSetting)?.TrySetResult((long)(nint)MacOsObjectiveC.SendNUInt(
            settings, MacOsObjectiveC.Selector("badgeSetting")));
    }

    /// <summary>
    /// Calls the completion block through its invoke pointer, passing the block itself first and
    /// Banner|List (24) so the notification shows while the app is frontmost.
    /// </summary>
    private static void OnWillPresent(nint self, nint selector, nint center, nint notification, nint completionHandler)
    {
        var invoke = Marshal.GetDelegateForFunctionPointer<PresentationHandler>(
            MacOsObjectiveC.BlockInvoke(completionHandler));
        invoke(completionHandler, ForegroundPresentation);
    }

    /// <summary>
    /// Block callbacks take the block pointer as their first argument, whereas WillPresent is a
    /// method implementation and so starts with self and _cmd.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Authorized(nint block, byte granted, nint error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Added(nint block, nint error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PresentationHandler(nint block, nuint options);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SettingsRead(nint block, nint settings);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WillPresent(
        nint self,
        nint selector,
        nint center,
        nint notification,
        nint completionHandler);

    // BadgeSetting: getNotificationSettingsWithCompletionHandler: carries this.
    internal sealed record BadgeAuthorization(bool Granted, string? Error, long BadgeSetting)
    {
        // UNNotificationSetting values of UNNotificationSettings.badgeSetting.
        internal const long NotSupported = 0;

        /// <summary>
        /// UNNotificationSettingDisabled, the value between these two, is 1.
        /// </summary>
        internal const long Enabled = 2;
    }
}
