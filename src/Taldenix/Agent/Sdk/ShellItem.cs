namespace Taldenix.Agent.Sdk;

/// <summary>A command item with a label and an optional menu placement.</summary>
public sealed record ShellItem(string LocalId, string Label, ContributionKey Command, string? Menu = null);
