namespace Taldenix.Agent.Host.Core.Theming;
/// <summary>The product-owned imported theme directory.</summary>
public sealed record ThemeLocations(string Directory);
