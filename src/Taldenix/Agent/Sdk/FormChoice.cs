namespace Taldenix.Agent.Sdk;

/// <summary>
/// Represents one selectable choice.
/// </summary>
public sealed record FormChoice(string Value, string? Label = null);
