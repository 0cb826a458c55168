using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Supplies exclusive file-lock ownership for POSIX session stores.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos"), System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class PosixSessionStoreLocks : ISessionStoreLocks
{
    /// <inheritdoc />
    public SessionStoreIdentity Identify(string directory) => SessionStoreFileLease.Identify(directory);

    /// <inheritdoc />
    public ISessionStoreLease Acquire(SessionStoreIdentity identity) => SessionStoreFileLease.Acquire(identity);
}
