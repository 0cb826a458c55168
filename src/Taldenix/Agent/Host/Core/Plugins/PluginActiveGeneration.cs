using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The running generation of a plugin family as the catalog shows it.</summary>
public sealed record PluginActiveGeneration(CandidateKey Candidate, Guid GenerationId, string? BuildIdentity);
