using System.Collections.Immutable;

namespace Taldenix.Agent.Sdk;

/// <summary>A host scope requested by an SDK consumer.</summary>
public sealed record HostScopeTarget(HostScopeKind Kind, Guid Id);

/// <summary>A conversation selected by an SDK consumer or produced by the host.</summary>
public sealed record ConversationOwner(Guid Id);

/// <summary>The owner represented by host resource records and identifiers.</summary>
public sealed record ResourceOwner(
    string? PluginId,
    Guid? GenerationId,
    ConversationOwner? Conversation,
    Guid? RunId);

/// <summary>
/// No range checks here; zero or negative sizes pass through unchanged.
/// </summary>
public sealed record TerminalSize(int Columns, int Rows);

/// <summary>
/// Arguments stay a list of separate items rather than one command line string, and Environment is
/// null unless the caller supplies one.
/// </summary>
public sealed record ProcessStartRequest(
    string Executable,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    HostScopeTarget? Scope = null,
    ProcessIoMode IoMode = ProcessIoMode.Redirected,
    IReadOnlyDictionary<string, string>? Environment = null,
    TerminalSize? InitialSize = null)
{
    /// <summary>The name of a temporary store shared with the started process.</summary>
    public string? SharedTemporaryStoreName { get; init; }

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool HostInstall { get; init; }

    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public ProcessOutputRetention OutputRetention { get; init; }
}
