/*
 * Groups one entry's device, inode, mode, link count and user numbers into an immutable value.
 */
namespace Taldenix.Agent.Host.Infrastructure;

internal readonly record struct EntryStatus(long Device, ulong Inode, uint Mode, uint Links, uint User);
