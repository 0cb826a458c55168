namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Write data to a terminal handle's stdin stream.</summary>
/// <param name="HandleId">The terminal handle identifier.</param>
/// <param name="Data">The bytes to write.</param>
public sealed record WriteParams(Guid HandleId, byte[] Data);
