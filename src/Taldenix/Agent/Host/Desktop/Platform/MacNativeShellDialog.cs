using System.Runtime.Versioning;
using System.Text;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Infrastructure;
using Serilog;
using static Taldenix.Agent.Host.Infrastructure.MacOsCoreFoundation;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>
/// Shows a system alert through Core Foundation's <c>CFUserNotification</c>. The alert needs no AppKit main
/// thread, so it can reach the user even when nothing in the shell is working.
/// </summary>
/// <remarks>
/// The alert is shown and answered on a long-running background task. Cancelling the request withdraws it.
/// </remarks>
[SupportedOSPlatform("macos")]
internal sealed class MacNativeShellDialog : INativeShellDialog
{
    /// <summary>The alert's level, the stop alert level.</summary>
    private const nuint StopAlertLevel = 0;

    /// <summary>
    /// The mask over the response flags that holds the chosen button's index, counted from zero.
    /// </summary>
    private const nuint ResponseMask = 0x3;

    /// <summary>
    /// Three title keys cap the alert at three buttons; a request whose slots number more than
    /// three would index past this array in Show.
    /// </summary>
    private static readonly string[] ButtonKeys =
    [
        "kCFUserNotificationDefaultButtonTitleKey",
        "kCFUserNotificationAlternateButtonTitleKey",
        "kCFUserNotificationOtherButtonTitleKey",
    ];

    /// <summary>
    /// The lambda's result is forced non-null only to fit the task's type; Show still returns null
    /// when nothing was chosen.
    /// </summary>
    public Task<string?> ShowAsync(NativeShellDialogRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An already cancelled request answers with no choice and never starts a thread or touches
        // Core Foundation.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult<string?>(null);
        }

        // LongRunning gives the blocking receive its own thread, so a waiting alert never holds a
        // pool thread. The caller's token is not passed here, since cancellation must reach the
        // alert itself.
        return Task.Factory.StartNew(
            () => Show(request, cancellationToken)!,
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    /// The dialogue's slots in the order the alert reports them, the default first, since the alert has no names for
    /// buttons and reports a response as the zero-based slot index.
    /// </summary>
    internal static IReadOnlyList<NativeShellDialogButton> Slots(NativeShellDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The default button always takes slot zero, even when it is also listed among the
        // buttons.
        List<NativeShellDialogButton> slots = [request.DefaultButton];
        // Reference or value equality of the button record decides duplicates, so the default
        // appears once and the rest keep their given order.
        slots.AddRange(request.Buttons.Where(button => button != request.DefaultButton));
        return slots;
    }

    /// <summary>
    /// The id of the button that the alert's response names, or <see langword="null"/> when the response falls
    /// outside the sheet's slots, so that an answer is never guessed.
    /// </summary>
    internal static string? ResultFor(NativeShellDialogRequest request, nuint responseFlags)
    {
        IReadOnlyList<NativeShellDialogButton> slots = Slots(request);
        // Only the low two bits are read. For example, flags 0x101 give slot 1, the alternate
        // button.
        int slot = (int)(responseFlags & ResponseMask);
        // A slot past the count, such as 3 with only two buttons, gives null rather than a wrong
        // id.
        return slot < slots.Count ? slots[slot].Id : null;
    }

    private static string? Show(NativeShellDialogRequest request, CancellationToken cancellationToken)
    {
        IReadOnlyList<NativeShellDialogButton> slots = Slots(request);
        // Header and message keys come first, and button keys are paired with values by index, so
        // both lists must grow in step.
        List<IntPtr> keys = [Constant("kCFUserNotificationAlertHeaderKey"), Constant("kCFUserNotificationAlertMessageKey")];
        List<IntPtr> values = [Text(request.Title), Text(request.Message)];
        for (int i = 0; i < slots.Count; i++)
        {
            keys.Add(Constant(ButtonKeys[i]));
            values.Add(Text(slots[i].Label));
        }

        // The dictionary callbacks retain the keys and values, so each created string still needs
        // its own release in the finally block.
        IntPtr template = DictionaryCreate(IntPtr.Zero, keys.ToArray(), values.ToArray(), keys.Count, Address("kCFTypeDictionaryKeyCallBacks"), Address("kCFTypeDictionaryValueCallBacks"));
        IntPtr notification = IntPtr.Zero;
        try
        {
            // The zero timeout keeps the alert up until it is answered or cancelled.
            notification = UserNotificationCreate(IntPtr.Zero, 0, StopAlertLevel, out int error, template);
            if (notification == IntPtr.Zero || error != 0)
            {
                Log.Warning("The native shell dialog could not be shown (CFUserNotification error {Error})", error);
                return null;
            }

            // Cancelling the notification from another thread wakes the receive, which then reports a nonzero status
            // and answers with nothing.
            using (cancellationToken.Register(() => UserNotificationCancel(notification)))
            {
                // This also blocks with no timeout. A nonzero status, including the one from a
                // cancel, answers with null.
                if (UserNotificationReceiveResponse(notification, 0, out nuint flags) != 0)
                {
                    return null;
                }

                return ResultFor(request, flags);
            }
        }
        finally
        {
            // Release order does not matter here, because every object was created here and each
            // is released exactly once.
            if (notification != IntPtr.Zero)
            {
                Release(notification);
            }

            if (template != IntPtr.Zero)
            {
                Release(template);
            }

            // Key constants are not released because they were not created here; only the strings
            // made by Text are.
            foreach (IntPtr value in values)
            {
                if (value != IntPtr.Zero)
                {
                    Release(value);
                }
            }
        }
    }

    /// <summary>
    /// A Core Foundation string created from the text as null-terminated UTF-8.
    /// </summary>
    private static IntPtr Text(string text) => StringCreate(IntPtr.Zero, Encoding.UTF8.GetBytes(text + "\0"), 0x08000100);
}
