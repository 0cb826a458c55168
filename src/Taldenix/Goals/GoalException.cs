namespace Taldenix.Goals;

/// <summary>
/// A goal mutation was refused. The message is shown verbatim as a transcript notice (spec
/// section 3.4), so it stays plain and names the fix.
/// </summary>
/// <param name="message">The operator-facing reason.</param>
public sealed class GoalException(string message) : Exception(message);
