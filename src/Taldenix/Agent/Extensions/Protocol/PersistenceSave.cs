namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Saves data to a named asset within a named store.</summary>
/// <param name="StoreName">The store name.</param>
/// <param name="AssetName">The asset name within the store.</param>
/// <param name="Data">The bytes to write.</param>
public sealed record PersistenceSave(string StoreName, string AssetName, byte[] Data);
