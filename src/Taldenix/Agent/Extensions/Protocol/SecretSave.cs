namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Request to store one secret value under a key.</summary>
public sealed record SecretSave(string Key, byte[] Value);
