/*
 * Identify maps a directory to an identity, and Acquire returns a disposable lease reporting that
 * identity.
 */
namespace Taldenix.Agent.Host.Core.Session;

public interface ISessionStoreLease : IDisposable
{
    SessionStoreIdentity Identity { get; }
}

public interface ISessionStoreLocks
{
    SessionStoreIdentity Identify(string directory);
    ISessionStoreLease Acquire(SessionStoreIdentity identity);
}
