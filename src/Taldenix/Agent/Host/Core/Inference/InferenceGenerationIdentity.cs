namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>Attribution of one inference generation.</summary>
/// <param name="PluginId">The plugin owning the connection.</param>
/// <param name="Version">Its installed version.</param>
/// <param name="GenerationId">The generation identifier.</param>
public sealed record InferenceGenerationIdentity(string PluginId, string Version, Guid GenerationId);
