using System.Collections.Immutable;

using Taldenix.Agent.Sdk;

using Serilog;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>A pending restart a failed inference-module upgrade requires.</summary>
/// <param name="Retired">The generation the rollout retired; its code is what blocks unloading.</param>
/// <param name="Reason">What remains loaded and why — never the persona-identifying type names alone.</param>
public sealed record InferenceRestartRequirement(InferenceGenerationIdentity Retired, string Reason);

/// <summary>
/// Tracks a graceful inference-module upgrade that left the retired
/// generation's code loaded and requests the restart that finishes it.
/// </summary>
/// <remarks>
/// Core owns the decision (the transactional rollout reports the wait), the
/// observation, and the notification, so presentation is purely secondary: a
/// declined, failed, or absent notification leaves the requirement visible
/// through <see cref="RestartRequired"/> and update change notification.
/// </remarks>
public sealed class InferenceUpgradeRestart : IChangeNotifier
{
    /// <summary>Assemblies under this prefix belong to the inference module's contract.</summary>
    internal const string LibraryPrefix = "Taldenix.Inference.";

    private readonly ChangeSignal changes;
    private readonly INotifier notifier;
    private readonly ILogger logger;
    private readonly object gate = new();
    private InferenceRestartRequirement? required;
    private Task observing = Task.CompletedTask;

    public InferenceUpgradeRestart(INotifier notifier, ILogger? logger = null)
    {
        this.notifier = notifier;
        this.logger = (logger ?? Log.Logger).ForContext<InferenceUpgradeRestart>();
        changes = new(nameof(InferenceUpgradeRestart), this.logger);
    }

    /// <summary>The pending restart requirement, or <see langword="null"/>.</summary>
    public InferenceRestartRequirement? RestartRequired
    {
        get
        {
            lock (gate)
            {
                return required;
            }
        }
    }

    /// <inheritdoc/>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Waits for every observation past and queued.</summary>
    public Task WaitForObservationsAsync(CancellationToken cancellationToken = default)
    {
        Task waiting;
        lock (gate)
        {
            waiting = observing;
        }
        return waiting.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Observes a graceful rollout continuously: the restart requirement
    /// holds from the moment the rollout returns until the retired
    /// generation's host exits and its code unloads — not merely until the
    /// rollout returns, or an immediate collection would discard it at once.
    /// Observations run in order, so repeated rollouts resolve in order. A
    /// rollout that names no replaced modules is vacuous and ignored.
    /// </summary>
    /// <param name="retired">The generation the rollout retired.</param>
    /// <param name="shared">
    /// The assemblies the previous inference host's dependency context names as
    /// application provider surface (its own library under the inference prefix)
    /// but the rollout does NOT report as module-owned — these stay loaded in the
    /// application assembly, so a replacement generation that reuses them would
    /// inherit the retired provider types and shadow its own. An application
    /// baseline that named one of these would have been rejected and the host
    /// failed to start; reaching here names the violation the rejection did not
    /// cover, so the contract is malformed and a restart is required.
    /// </param>
    /// <param name="collected">
    /// Resolves with whether the retired host's collectible context left this
    /// process, or <see langword="null"/> when the host was not isolated and its
    /// code cannot unload.
    /// </param>
    public void Observe(
        InferenceGenerationIdentity retired,
        ImmutableArray<string> shared,
        Task<bool>? collected)
    {
        ArgumentNullException.ThrowIfNull(retired);
        // A default array is treated as empty; only names under the inference prefix count,
        // compared case-insensitively.
        var library = (shared.IsDefault ? [] : shared)
            .Where(name => name.StartsWith(LibraryPrefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        lock (gate)
        {
            // Each observation chains onto the previous one, so rollouts resolve in call order and
            // WaitForObservationsAsync covers all queued ones.
            var previous = observing;
            observing = Chain(previous);
        }

        async Task Chain(Task previous)
        {
            // A failed earlier observation must not block later ones, so its exception is
            // suppressed here.
            await previous.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            string? unloaded;
            // Shared provider code forces a restart without waiting for collection, since that
            // code stays in the application context regardless.
            if (library.Length > 0)
            {
                unloaded = $"The previous inference module used provider code the application loaded ({string.Join(", ", library)}), which stays loaded.";
            }
            else if (collected is null)
            {
                unloaded = "The previous inference module's code cannot be unloaded.";
            }
            else
            {
                // Waits for the collection result, which may take until the retired host exits;
                // only false means the code survived.
                var survived = await collected.ConfigureAwait(false) is false;
                unloaded = survived ? "The previous inference module's code was not unloaded." : null;
            }
            if (unloaded is not null)
            {
                await RequireRestartAsync(new(retired, unloaded)).ConfigureAwait(false);
            }
        }
    }

    private async Task RequireRestartAsync(InferenceRestartRequirement requirement)
    {
        lock (gate)
        {
            // The first requirement wins; later ones are only logged so the user is notified once
            // until restart.
            if (required is not null)
            {
                logger.Warning("Inference generation {Generation} did not unload: {Reason}", requirement.Retired, requirement.Reason);
                return;
            }
            required = requirement;
        }

        logger.Warning("Inference generation {Generation} did not unload; a restart finishes the upgrade: {Reason}",
            requirement.Retired, requirement.Reason);
        // Observers are signalled before the toast so a declined or failed notification still
        // leaves the requirement visible.
        changes.Send();

        var delivery = await notifier.NotifyAsync(new ToastNotification(
            "Restart to finish the upgrade",
            $"{requirement.Reason} Restart Taldenix to finish the inference module upgrade.",
            ToastLevel.Warning)).ConfigureAwait(false);
        if (delivery.Status is not NotificationStatus.Delivered)
        {
            logger.Warning("The restart notice was not shown ({Status})", delivery.Status);
        }
    }
}
