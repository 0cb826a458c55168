namespace Taldenix.Agent.Host.Core.Security;

using Taldenix.Agent.Sdk;

/// <summary>One plugin's recorded state in the host ledger.</summary>
public sealed record PluginEncryptionEntry(
    PluginEncryptionState State,
    string? FailureCategory,
    DateTimeOffset Updated);
