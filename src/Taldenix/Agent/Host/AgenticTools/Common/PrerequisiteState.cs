namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// One prerequisite row: a dependency, its detected state, and a short detail.
/// </summary>
/// <param name="Name">The prerequisite's display name.</param>
/// <param name="State">The prerequisite's detected state.</param>
/// <param name="Detail">A short human-readable detail line.</param>
internal sealed record PrerequisiteState(string Name, string State, string Detail);
