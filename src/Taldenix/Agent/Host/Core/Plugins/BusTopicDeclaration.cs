using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One topic path a package declares, together with its description, optional
/// JSON schema and lifetime.
/// </summary>
public sealed record BusTopicDeclaration(
    string Topic,
    string Event,
    string Schema,
    string Description,
    JsonElement? JsonSchema,
    TimeSpan Lifetime)
{
    /// <summary>The relative directory named by the declaration triple.</summary>
    public string Relative => $"{Topic}/{Event}/{Schema}";
}
