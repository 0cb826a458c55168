namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Request for a project's private data-store directory.</summary>
public sealed record ProjectDataStoreRequest(Guid ProjectId);
