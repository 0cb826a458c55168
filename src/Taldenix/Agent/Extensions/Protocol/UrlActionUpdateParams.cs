namespace Taldenix.Agent.Extensions.Protocol;

using Taldenix.Agent.Sdk;

/// <summary>Body of <c>urlactions.update</c>.</summary>
public sealed record UrlActionUpdateParams(Guid HandleId, UrlActionPrompt Prompt);
