namespace Taldenix.Agent.Plugins.Remote;

/// <summary>One finished sign-in: whether it succeeded, whether it is still in progress, and what to say about it.</summary>
public sealed record RemoteSignInOutcome(bool Succeeded, bool InProgress, string Message);
