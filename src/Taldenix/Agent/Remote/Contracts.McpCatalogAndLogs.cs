/*
 * Immutable records that carry an MCP server's catalog counts and capability flags, a keyed log
 * read request, and the returned log lines with a dropped count.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteMcpCatalog(
    int ToolsOffered,
    int ToolsTotal,
    int Resources,
    int ResourceTemplates,
    int Prompts,
    RemoteMcpCapabilities Capabilities);

public sealed record RemoteMcpCapabilities(
    bool Tools,
    bool ToolsListChanged,
    bool Resources,
    bool ResourcesSubscribe,
    bool ResourcesListChanged,
    bool Prompts,
    bool PromptsListChanged,
    bool Completions);

/// <summary>
/// As a record, two reads with the same Key and ProjectId compare equal by value.
/// </summary>
public sealed record RemoteMcpLogRead(
    string Key,
    Guid? ProjectId);

public sealed record RemoteMcpLog(
    IReadOnlyList<RemoteMcpLogLine> Lines,
    long Dropped);

public sealed record RemoteMcpLogLine(
    long Sequence,
    DateTimeOffset Timestamp,
    string Level,
    string Channel,
    Guid? OwnerId,
    Guid? ProjectId,
    string Text,
    bool Truncated);
