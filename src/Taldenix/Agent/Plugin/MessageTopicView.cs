using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Immutable plugin/AI-facing summary for one bus topic.
/// </summary>
public sealed record MessageTopicView(
    string Name,
    string? Description,
    IReadOnlyList<MessageTopicPublisher> Publishers);
