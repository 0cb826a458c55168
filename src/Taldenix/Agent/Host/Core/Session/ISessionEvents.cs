using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The event surface the desktop observes and the automations react to.
/// Notifications are disposable registrations.
/// </summary>
public interface ISessionEvents
{
    /// <summary>
    /// Each subscribe returns a registration; disposing it ends the callbacks, so holders must keep
    /// it alive while they listen and dispose it when done.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeProjectsAsync(Func<ProjectChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);

    /// <summary>
    /// Session-level changes arrive here, separate from project changes, so a consumer can listen
    /// to one without the other.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeSessionsAsync(Func<SessionChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports which session is currently chosen, the counterpart of SelectSessionAsync on the
    /// command side.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeSelectionAsync(Func<SessionSelection, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exposed as a notifier property rather than a subscribe method, so it takes no callback or
    /// cancellation at the point of access.
    /// </summary>
    IChangeNotifier CompleteStates { get; }

    /// <summary>
    /// Scoped to one session; to watch every session in one callback stream, use
    /// SubscribeAllResponsesAsync instead.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeResponsesAsync(Guid sessionId, Func<PluginResponse, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);

    /// <summary>Every session's responses in one callback stream. The per-session
    /// subscribe is the single-session form.</summary>
    ValueTask<IPluginRegistration> SubscribeAllResponsesAsync(Func<PluginResponse, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);

    /// <summary>Background worker lifecycle changes across every session.</summary>
    ValueTask<IPluginRegistration> SubscribeWorkersAsync(Func<BackgroundWorkerEvent, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
}
