namespace Taldenix.Agent.Sdk;

/// <summary>Stable broker and account identifier that never contains secrets.</summary>
public sealed record TaldenixAccountIdentity(string Broker, string AccountId)
{
}
