namespace Taldenix.Search.Contracts;

/// <summary>Value or storage error returned from storage.</summary>
public sealed record StorageReply<T>(T? Value, StorageError? Error = null);
