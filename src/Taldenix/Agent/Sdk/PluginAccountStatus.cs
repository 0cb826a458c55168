namespace Taldenix.Agent.Sdk;

/// <summary>The status visible for one plugin account.</summary>
public sealed record PluginAccountStatus(string Key, Guid? ProjectId, DateTimeOffset? SignedInAt, PluginAccountOperation Operation);
