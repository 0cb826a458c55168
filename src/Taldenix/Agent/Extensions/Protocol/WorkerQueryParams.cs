using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Worker query parameters.</summary>
/// <param name="Query">The worker query.</param>
public sealed record WorkerQueryParams(BackgroundWorkerQuery Query);
