/*
 * Immutable records describe a driver catalog: one package identity and its list of driver
 * artifacts, each listing its files with size, SHA-256 hash and executable flag.
 */
using System.Collections.Generic;

namespace Taldenix.Agent.Host.Engines;

public sealed record DriverCatalogIdentity(string PackageId, string PackageVersion, string TensorSharpBuild, string Rid);

public sealed record DriverFile(string Path, long Size, string Sha256, bool Executable);

public sealed record DriverNativeIdentity(
    string EntryLibrary,
    IReadOnlyList<string> Preload);

/// <summary>
/// Size, Sha256 and BundledDirectory are nullable here, while DriverFile always requires a size and
/// hash.
/// </summary>
public sealed record DriverArtifact(
    string DriverId,
    string Variant,
    string Version,
    bool Bundled,
    string? BundledDirectory,
    string FileName,
    long? Size,
    string? Sha256,
    IReadOnlyList<DriverFile> Files,
    DriverNativeIdentity Native,
    string? Note);

public sealed record DriverCatalog(
    DriverCatalogIdentity Identity,
    IReadOnlyList<DriverArtifact> Artifacts);
