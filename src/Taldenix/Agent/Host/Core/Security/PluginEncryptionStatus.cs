namespace Taldenix.Agent.Host.Core.Security;

using Taldenix.Agent.Sdk;

/// <summary>One plugin in the encryption screen.</summary>
public sealed record PluginEncryptionStatus(string PluginId, string Name, PluginEncryptionState? State);
