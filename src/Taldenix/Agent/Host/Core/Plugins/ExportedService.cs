/*
 * Models a plugin's exported service as its identity, contract type and instance, with an
 * exception that names the plugin and export that cannot be supplied.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One bound service export with its versioned identity.
/// </summary>
internal sealed record ExportedService(
    ExportedServiceIdentity Identity,
    Type Contract,
    object Instance);

/// <summary>
/// Record equality compares all four values, so the same export under a new GenerationId counts as
/// a different identity.
/// </summary>
public sealed record ExportedServiceIdentity(
    string PluginId,
    string Version,
    Guid GenerationId,
    string ExportId);

public sealed class ExportedServiceUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The message names both values, which also stay readable as properties.
    /// </summary>
    public ExportedServiceUnavailableException(string parentPluginId, string exportId)
        : base($"The {parentPluginId} export {exportId} is not available.")
    {
        ParentPluginId = parentPluginId;
        ExportId = exportId;
    }

    public string ParentPluginId { get; }
    public string ExportId { get; }
}
