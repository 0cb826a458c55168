using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>One live generation of a family and whether it runs or drains.</summary>
public sealed record PluginGenerationProgress(CandidateKey Candidate, Guid GenerationId, PluginGenerationPhase Phase);

/// <summary>A family's in-flight work: a pending request, and generations other than the active one.</summary>
public sealed record PluginOperationProgress(bool RequestInProgress, ImmutableArray<PluginGenerationProgress> Generations);
