namespace Taldenix.Agent.Extensions.Protocol;

using Taldenix.Agent.Sdk;

/// <summary>Spawned process exited.</summary>
public sealed record ProcessExited(Guid HandleId, ProcessExit Exit);
