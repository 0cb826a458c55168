using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Line is optional; null carries no line position for the opened file.
/// </summary>
public sealed record FileOpenTarget(
    Guid ProjectId,
    Guid? SessionId,
    ConversationOwner Owner,
    // Physical caller path, absolute or relative to ProjectRoot and validated there
    // by the consumer. An empty string means the caller root itself; rootless hosts
    // pass the physical ContextRoot path.
    string Path,
    int? Line);

/// <summary>
/// Diagnostic defaults to null, so an outcome may carry only a status.
/// </summary>
public sealed record FileOpenOutcome(FileOpenStatus Status, string? Diagnostic = null);
