/*
 * Records key an installed driver by five strings and wrap a lease's Guid.
 */
using System;

namespace Taldenix.Agent.Host.Engines;

public sealed record DriverInstallKey(
    string Rid,
    string DriverId,
    string Variant,
    string Version,
    string Sha256);

public readonly record struct DriverLeaseId(Guid Value);
