using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Projects;

/// <summary>A folder the user works in, with its instructions.</summary>
/// <param name="AdditionalDirectories">Further folders the project covers besides the working directory.</param>
/// <param name="Instructions">Plain text the engine is told up front; null gives the assistant its default.</param>
public sealed record Project(
    Guid Id,
    string Name,
    string WorkingDirectory,
    IReadOnlyList<string>? AdditionalDirectories = null,
    string? Instructions = null,
    ModelSelection? DefaultModel = null,
    bool Archived = false,
    PermissionMode FilePermission = default,
    long Revision = 0)
{
    /// <summary>The instructions as the engine receives them; blank text asks for the default, not an empty note.</summary>
    public string? SystemPrompt =>
        string.IsNullOrWhiteSpace(Instructions) ? null : Instructions.Trim();

    /// <summary>
    /// Every folder the project covers, ready for an engine: the working
    /// directory first, then the additional folders other than it.
    /// </summary>
    public IReadOnlyList<string> Directories =>
        new[] { WorkingDirectory }
            .Concat((AdditionalDirectories ?? Array.Empty<string>())
                .Where(directory => directory != WorkingDirectory))
            .ToArray();

    /// <summary>
    /// Kept separate from Directories and never merged into it.
    /// </summary>
    public IReadOnlyList<string> ReadDirectories { get; init; } = Array.Empty<string>();

    public Guid SessionId { get; init; }
    public string? AgentName { get; init; }
    public string? Icon { get; init; }
    public string? Color { get; init; }
    /// <summary>
    /// Falls back to "Taldenix" only when AgentName is null; an empty name is kept.
    /// </summary>
    public string AssistantName => AgentName ?? "Taldenix";
    public long Position { get; init; }
}
