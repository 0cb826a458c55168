using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// Only this pinned, platform-signed registration set reaches a service executable. App/profile/peer
/// data is never a candidate executable path (the service-selection trust boundary).  Launch
/// arguments are derived from the pinned payload/store+layout identity, not from caller construction.
/// </summary>
public sealed record ServiceRegistration(
    ServiceFamily Family,
    string RuntimePath,
    string PackageCachePath,
    Guid StoreId,
    string LayoutId,
    string ClientBuildDigest,
    string UserHome,
    string ScratchDirectory,
    Func<ServicePackagePin, Guid, IReadOnlyList<string>> BuildArguments)
{
    /// <summary>
    /// When null no specific build digest is demanded; otherwise it names the package layout this
    /// registration must launch.
    /// </summary>
    public string? RequiredBuildDigest { get; init; }
}
