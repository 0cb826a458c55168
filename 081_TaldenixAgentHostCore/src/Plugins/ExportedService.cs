namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One bound service export with its versioned identity.
/// </summary>
internal sealed record ExportedService(
    ExportedServiceIdentity Identity,
    Type Contract,
    object Instance);
