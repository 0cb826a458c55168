namespace Taldenix.Agent.Sdk;

/// <summary>
/// A named group of facts shown on the tool's drill-down detail surface
/// (Workbench's primary panel, Surface's detail page). Ordered by the
/// publishing tool; the host renders sections in order and facts within a
/// section in order.
/// </summary>
public sealed record ToolSourceDetailSection(string Title, IReadOnlyList<ToolSourceFact> Facts);
