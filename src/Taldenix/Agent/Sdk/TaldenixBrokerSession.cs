namespace Taldenix.Agent.Sdk;

/// <summary>Short-lived broker capability returned to the native host only.</summary>
public sealed record TaldenixBrokerSession(Uri BrokerUrl, string Token)
{
}
