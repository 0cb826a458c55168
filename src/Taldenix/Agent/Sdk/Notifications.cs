namespace Taldenix.Agent.Sdk;

/// <summary>A transient notification raised to alert or inform; it MUST NOT carry a secret.</summary>
public sealed record ToastNotification(string Title, string Body, ToastLevel Level = ToastLevel.Default, string? ReplaceKey = null) : Notification(Title, Body);

/// <summary>The outcome of notifying.</summary>
/// <param name="Diagnostic">Why the notification was dropped or failed; <see langword="null"/> when <see cref="NotificationStatus.Dispatched"/>.</param>
public sealed record NotificationResult(NotificationStatus Status, string? Diagnostic = null);
