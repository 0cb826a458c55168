namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Request naming one secret to read.</summary>
/// <param name="Key">The secret name.</param>
public sealed record SecretKey(string Key);
