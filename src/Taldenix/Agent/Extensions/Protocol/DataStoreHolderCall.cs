namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Call to resolve a private data-store holder.</summary>
public sealed record DataStoreHolderCall(string HolderId);
