namespace Taldenix.Agent.Plugin;

/// <summary>
/// One plugin that publishes a topic.
/// </summary>
public sealed record MessageTopicPublisher(
    string PluginId,
    string Schema,
    string Lifetime,
    string Conflict);
