/*
 * Record of three optional fields, each null by default: plugin id, session id and status set.
 */
namespace Taldenix.Agent.Sdk;

public sealed record BackgroundWorkerQuery(
    string? PluginId = null,
    Guid? OriginatingSessionId = null,
    IReadOnlySet<SessionStatus>? Statuses = null);
