namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Return value wrapper for query operations.</summary>
/// <param name="AssetNames">The matching asset names.</param>
public sealed record AssetNamesResult(IReadOnlyList<string> AssetNames);
