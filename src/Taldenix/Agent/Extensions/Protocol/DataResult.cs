namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Return value wrapper for data retrieval operations.</summary>
/// <param name="Data">The stored bytes.</param>
public sealed record DataResult(byte[]? Data);
