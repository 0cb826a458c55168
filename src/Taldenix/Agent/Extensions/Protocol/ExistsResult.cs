namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Return value wrapper for exists queries.</summary>
/// <param name="Exists"><c>true</c> if the asset exists; otherwise <c>false</c>.</param>
public sealed record ExistsResult(bool Exists);
