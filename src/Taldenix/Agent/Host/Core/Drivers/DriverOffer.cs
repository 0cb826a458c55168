using System.Collections.Generic;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>
/// One download offer for a set of missing drivers, grouped per driver so a multi-driver
/// host (agents pick their driver per stage) gets one offer listing every missing one.
/// </summary>
public sealed record DriverOffer(IReadOnlyList<DriverVariantRow> Variants);
