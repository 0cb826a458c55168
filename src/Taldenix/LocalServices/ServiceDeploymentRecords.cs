/*
 * Immutable records carrying the inputs for starting a local service and for installing its
 * package, compared by value.
 */
namespace Taldenix.LocalServices;

using System.Diagnostics.CodeAnalysis;
using Taldenix.LocalServices.Contracts;

public sealed record ServiceStart(
    ServiceFamily Family,
    Guid StoreId,
    string LayoutId,
    string RuntimePath,
    string StorePath,
    string PackageCachePath,
    string BuildDigest,
    Guid AttemptId,
    string? ModelPath = null);

public sealed record ServiceFolders(
    string PluginData,
    string? ModelFiles = null,
    bool CreateIfMissing = true);

public sealed record ServicePackageInstallation(
    ServiceFamily Family,
    string LayoutId,
    string ClientBuildDigest,
    string PackageDirectory,
    ServicePackageManifest Manifest,
    string ServiceBuildDigest,
    ServiceFolders Folders,
    Func<string, Guid?>? StoreIdentity = null)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so they are set with an
    /// object initializer and are not returned by Deconstruct.
    /// </summary>
    public ServiceStartupState? StartupState { get; init; }
    public Guid? StartupStateToClear { get; init; }
}

/// <summary>
/// Record equality compares Value as a ReadOnlyMemory, which means the same buffer, offset and
/// length, not equal byte content.
/// </summary>
public sealed record ServiceStartupState(
    Guid Id,
    ReadOnlyMemory<byte> Value);
