namespace Taldenix.Agent.Extensions.Protocol;

using Taldenix.Agent.Sdk;

/// <summary>Authorization callback was created on the host side of the pipe.</summary>
public sealed record AuthorizationCallbackCreated(Guid HandleId, string RedirectUri, string State);
