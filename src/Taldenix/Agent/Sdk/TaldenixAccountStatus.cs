namespace Taldenix.Agent.Sdk;

/// <summary>Secret-free account lifecycle status for UI and diagnostics.</summary>
public sealed record TaldenixAccountStatus(
    TaldenixAccountState State,
    string AccountId)
{
}
