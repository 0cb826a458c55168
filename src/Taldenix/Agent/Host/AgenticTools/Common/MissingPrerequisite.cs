namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>An executable a project expects that could not be found.</summary>
/// <param name="Name">The executable name as the project spells it.</param>
/// <param name="Detail">Why it is not available.</param>
sealed record MissingPrerequisite(string Name, string Detail);
