using System;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Base prompt contract shared by user-input prompt types.
/// </summary>
public abstract record Prompt(string Title, string Message)
{
    /// <summary>
    /// Gets the optional project identifier that scopes this prompt.
    /// When omitted, UI services may display the prompt globally.
    /// </summary>
    public Guid? ProjectId { get; init; }

    /// <summary>
    /// Gets the optional session identifier for session-scoped prompts.
    /// </summary>
    public Guid? SessionId { get; init; }

    /// <summary>
    /// Gets the optional session title for UI grouping and display.
    /// </summary>
    public string? SessionTitle { get; init; }

    /// <summary>
    /// Gets a value indicating whether the agent is actively blocked
    /// waiting for this prompt to be answered.
    /// </summary>
    public bool Blocking { get; init; }

    /// <summary>
    /// Gets an optional timeout after which this prompt should be treated as expired.
    /// When null, the prompt waits indefinitely.
    /// </summary>
    public TimeSpan? Timeout { get; init; }
}
