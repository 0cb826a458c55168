/*
 * Stands in for ISessionStoreLocks where no implementation exists: both Identify and Acquire throw
 * PlatformNotSupportedException, so store ownership fails at call time.
 */
namespace Taldenix.Agent.Host.Core.Session;

public sealed class UnsupportedSessionStoreLocks : ISessionStoreLocks
{
    private static PlatformNotSupportedException Absent()
        => new("Session-store ownership has no implementation for this operating system.");

    public SessionStoreIdentity Identify(string directory) => throw Absent();

    public ISessionStoreLease Acquire(SessionStoreIdentity identity) => throw Absent();
}
