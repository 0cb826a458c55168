namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Identifies a persistence asset by store name and asset name within that store.</summary>
/// <param name="StoreName">The store name.</param>
/// <param name="AssetName">The logical name of the asset within the store.</param>
public sealed record PersistenceAsset(string StoreName, string AssetName);
