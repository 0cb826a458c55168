/*
 * Nested immutable records: a topic set holds topics, and each topic lists its publishers.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteTopics(IReadOnlyList<RemoteTopic> Topics);

public sealed record RemoteTopic(string Name, string Description, IReadOnlyList<RemoteTopicPublisher> Publishers);

public sealed record RemoteTopicPublisher(string PluginId, string Schema, string Lifetime, string Conflict);
