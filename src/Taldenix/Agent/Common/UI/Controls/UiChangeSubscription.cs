namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Subscribes a callback to change notifications. Disposing the returned handle ends the subscription.
/// </summary>
public delegate ValueTask<IAsyncDisposable> UiChangeSubscription(
	Func<CancellationToken, ValueTask> callback,
	CancellationToken cancellationToken = default);
