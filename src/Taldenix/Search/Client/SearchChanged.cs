namespace Taldenix.Search.Client;

/// <summary>
/// Published when the search set changes.
/// </summary>
public sealed record SearchChanged();
