namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>A secret value returned to the extension.</summary>
/// <param name="Value">The secret bytes.</param>
public sealed record SecretValue(byte[] Value);
