namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>No session is held for the broker and anyone may start one. Pairing a
/// workspace is never a reason to ask a user to sign in, so a pairing resolution treats
/// this as still waiting for a key it can request itself.</summary>
public sealed class BrokerSignInRequiredException(string message) : Exception(message)
{
}
