/*
 * Derives an inference generation identity from an exported codec's plugin id, version and
 * generation id.
 */
using System.Runtime.CompilerServices;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Session;

public sealed record SessionsInferenceSource(ExportedServiceIdentity Codec)
{
    public InferenceGenerationIdentity Generation =>
        new(Codec.PluginId, Codec.Version, Codec.GenerationId);
}
