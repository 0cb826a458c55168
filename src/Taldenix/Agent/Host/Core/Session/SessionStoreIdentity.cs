/*
 * Holds a store directory with its device and inode; Key leaves the path out.
 */
namespace Taldenix.Agent.Host.Core.Session;

public sealed record SessionStoreIdentity(string Directory, long Device, ulong Inode)
{
    internal (long Device, ulong Inode) Key => (Device, Inode);
}
