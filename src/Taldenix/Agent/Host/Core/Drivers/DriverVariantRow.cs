using System.Collections.Generic;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>
/// One variant row: what the vendor's driver records say about it (identity, <see cref="Backends"/>,
/// size, the named <see cref="Support"/> verdict), plus this machine's state assembled from the host's
/// managed stores (<see cref="State"/>, in-flight <see cref="Progress"/>, the <see cref="InstalledKey"/>
/// that actually installed). The catalog stays data-driven — new <see cref="Backends"/> values from the
/// vendor's drivers.json never need a host change; the named fields are the ones the host's own store
/// mechanics read (like <c>kind</c>).
/// </summary>
/// <param name="DriverId">The driver's recipe group — the inference-driver generation ("ollama", …).
/// The name of the driver component, not of any engine that consumes it.</param>
/// <param name="Variant">The variant within that driver: the CUDA tag, the ROCm target, or the
/// single flavor value ("cpu"/"directml"/"vulkan") a flavor driver publishes.</param>
/// <param name="Version">The pinned driver version this row targets, when the catalog names one.</param>
/// <param name="Bundled">True when the build already carries this driver (the fixed single-driver
/// variant) — nothing to acquire; the row exists only so the user sees what their build can run.</param>
/// <param name="Backends">The driver catalog's <c>backends</c> value: hardware families the vendor
/// says this driver supports — data, not an enum, so the runtime's own probe losing a family never
/// needs a host release.</param>
/// <param name="Size">Byte size of the platform package; absent when the vendor index doesn't say.</param>
/// <param name="State">Where this driver store is with this variant, from the host's managed records.</param>
/// <param name="Support">The named support verdict the host assigned — the reason this driver can't
/// do this here, or that it can.</param>
/// <param name="Progress">In-flight acquisition progress; set only while a download for this key runs.</param>
/// <param name="InstalledKey">The key a successful install recorded, when <paramref name="State"/> is <see cref="DriverVariantState.Installed"/>.</param>
/// <param name="Failure">Why the last acquisition failed, when <paramref name="State"/> is <see cref="DriverVariantState.Failed"/>.</param>
/// <param name="Note">What this host can say about the driver: the installed map file, the cached
/// .nupkg, or a note that nothing here recorded it.</param>
public sealed record DriverVariantRow(
    string DriverId,
    string Variant,
    string? Version,
    bool Bundled,
    IReadOnlyList<string> Backends,
    long? Size,
    DriverVariantState State,
    DriverSupport Support,
    DriverInstallProgress? Progress,
    DriverInstallKey? InstalledKey,
    string? Failure,
    string? Note);
