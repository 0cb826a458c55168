using System.Collections.Generic;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>
/// What the driver stores <i>are</i> from the host's own sources of truth: the recipe catalog's
/// variant data, the host's managed driver root (installed driver maps plus the kept .nupkg
/// cache), the host's named support reasons, and the in-flight acquisitions. Built by the host
/// composition and rendered by the User panel as stores and state transitions, never as the
/// AI-runtime microkernel's mechanism.
/// </summary>
public sealed record DriverStoreView(
    DriverCatalogIdentity? Catalog,
    string? CatalogProblem,
    IReadOnlyList<DriverVariantRow> Variants,
    IReadOnlyList<DriverInstallKey> Installed,
    DriverOffer? PendingOffer,
    IReadOnlyList<EngineLoadReport> LoadReports,
    string? NoAcceleratedDriver)
{
    /// <summary>No store content yet — the panel's before-first-probe state.</summary>
    public static DriverStoreView Empty { get; } = new(null, null, [], [], null, [], null);
}
