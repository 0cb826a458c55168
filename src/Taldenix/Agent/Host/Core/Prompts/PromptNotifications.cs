/*
 * Raises a system notification for each prompt that newly enters the pending-prompt queue while
 * the application is not frontmost. StartAsync subscribes OnChangedAsync to the queue, and each
 * change hands over the whole queue. Arrivals compares that queue with the ids seen at the
 * previous change. SendAsync then delivers each arrival without being awaited and logs any
 * failure. Prompts that arrive while the application is in front are still marked seen, so they
 * never notify later.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Prompts;

public sealed class PromptNotifications : IAsyncDisposable
{
    private readonly PendingPrompts prompts;
    private readonly ApplicationFocus focus;
    private readonly INotifier notifier;
    private readonly object gate = new();
    /// <summary>
    /// Holds the ids present in the queue at the last change. It is replaced wholesale each time,
    /// so an id that leaves the queue and comes back notifies again.
    /// </summary>
    private ImmutableHashSet<Guid> seen = [];
    private IPluginRegistration? subscription;

    public PromptNotifications(
        PendingPrompts prompts, ApplicationFocus focus, INotifier notifier)
    {
        this.prompts = prompts;
        this.focus = focus;
        this.notifier = notifier;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default) =>
        subscription = await prompts
            .SubscribeAsync(OnChangedAsync, cancellationToken).ConfigureAwait(false);

    public async ValueTask DisposeAsync()
    {
        if (subscription is not null)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Example: seen {A, B} and queue [B, C] give arrivals [C] and a new seen set {B, C}; A is
    /// forgotten.
    /// </summary>
    internal static (ImmutableArray<QueuedPrompt> Arrivals, ImmutableHashSet<Guid> Seen) Arrivals(
        ImmutableHashSet<Guid> seen, ImmutableArray<QueuedPrompt> queue)
    {
        var arrivals = queue.Where(prompt => !seen.Contains(prompt.Id)).ToArray()
            .ToImmutableArray();
        return (arrivals, queue.Select(prompt => prompt.Id).ToImmutableHashSet());
    }

    internal static SystemNotification Notification(QueuedPrompt prompt) =>
        new($"{prompt.FeatureName}: {prompt.Prompt.Title}", prompt.Prompt.Message);

    private ValueTask OnChangedAsync(
        ImmutableArray<QueuedPrompt> queue, CancellationToken cancellationToken)
    {
        ImmutableArray<QueuedPrompt> arrivals;
        // Keeps the read and the replacement of seen together if changes are reported
        // concurrently, so one arrival is not reported twice.
        lock (gate)
        {
            (arrivals, seen) = Arrivals(seen, queue);
        }
        if (!focus.IsFrontmost)
        {
            foreach (var prompt in arrivals)
            {
                // Not awaited; SendAsync catches its own errors, so a failed delivery is only
                // logged.
                _ = SendAsync(prompt);
            }
        }
        return ValueTask.CompletedTask;
    }

    private async Task SendAsync(QueuedPrompt prompt)
    {
        try
        {
            await notifier.NotifyAsync(Notification(prompt)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log.Warning(exception, "A prompt notification could not be sent.");
        }
    }
}
