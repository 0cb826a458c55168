namespace Taldenix.Agent.Sdk;

/// <summary>
/// Thrown when a tool-family registration would create an ambiguous command
/// mapping. Two tool types folding to the same type handle, or one type
/// declaring the same type-neutral name twice with conflicting bodies.
/// Surfaces at activation (family start / hook registration)
/// so the conflict is visible in diagnostics rather than silently picking one.
/// </summary>
public sealed class DuplicateRegistrationException : InvalidOperationException
{
    /// <summary>
    /// Only a message is carried, with no inner exception; put the conflicting type handle or name
    /// in it so the diagnostic shows which registration clashed.
    /// </summary>
    public DuplicateRegistrationException(string message) : base(message) { }
}
