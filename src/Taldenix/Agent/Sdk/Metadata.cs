/*
 * Notifications serialize with a "kind" JSON property, "system" or "toast", which picks the
 * derived record when deserializing.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(SystemNotification), "system")]
[JsonDerivedType(typeof(ToastNotification), "toast")]
public abstract record Notification(string Title, string Body);

public sealed record SystemNotification(string Title, string Body) : Notification(Title, Body);
