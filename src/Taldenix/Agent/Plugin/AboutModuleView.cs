namespace Taldenix.Agent.Plugin;

/// <summary>
/// Core module entry shown by <c>/about</c>.
/// </summary>
public sealed record AboutModuleView(string Id, string Name, string Kind, string? Version);
