namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Queries for assets within a named store whose names start with the given prefix.</summary>
/// <param name="StoreName">The store name.</param>
/// <param name="AssetNamePrefix">Only return assets whose names begin with this string.</param>
public sealed record PersistenceQuery(string StoreName, string AssetNamePrefix);
