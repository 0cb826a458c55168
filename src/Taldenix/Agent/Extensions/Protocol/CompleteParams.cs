namespace Taldenix.Agent.Extensions.Protocol;

using Taldenix.Agent.Sdk;

/// <summary>Typed <c>model.complete</c> parameters.</summary>
public sealed record CompleteParams(string ConnectionId, PluginTurnRequest Request);
