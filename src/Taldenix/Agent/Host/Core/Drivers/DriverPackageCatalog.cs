using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>The package catalog: the host's driver catalog and every driver entry, referenced or not.</summary>
/// <param name="Catalog">The driver catalog the host compares against.</param>
/// <param name="Entries">The binary drivers, installed or not.</param>
public sealed record DriverPackageCatalog(DriverCatalog Catalog, IReadOnlyList<DriverCatalogEntry> Entries);
