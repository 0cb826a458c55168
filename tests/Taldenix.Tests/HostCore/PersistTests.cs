/*
 * Saves strings under two store names through OsUserPersist over a temp root. It then checks
 * overwrite, prefix enumeration confined to one store, null for a missing key, delete, and that a
 * fresh instance over the same root sees the same data. Names containing ".." are rejected with
 * ArgumentException, whether in the key or the store name.
 */
using Taldenix.Persist;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class PersistTests
{
    [Fact]
    public async Task OsUserPersistKeepsAssetsPerStoreAndRefusesNamesThatLeaveIt()
    {
        string root = Directory.CreateTempSubdirectory("taldenix-persist-").FullName;
        try
        {
            IPersist persist = new OsUserPersist(root);
            await persist.SaveStringAsync("shell", "projects/a", "one");
            await persist.SaveStringAsync("shell", "projects/b", "two");
            // A second save of projects/a replaces "one" with "three".
            await persist.SaveStringAsync("shell", "projects/a", "three");
            await persist.SaveStringAsync("other", "projects/c", "x");

            Assert.Equal("three", await persist.ReadStringAsync("shell", "projects/a"));
            // Enumeration stays within the "shell" store, so projects/c saved under "other" is not
            // listed.
            Assert.Equal(["projects/a", "projects/b"], await persist.EnumerateAsync("shell", "projects/"));
            Assert.Null(await persist.ReadStringAsync("shell", "missing"));

            await persist.DeleteAsync("shell", "projects/a");
            Assert.False(await persist.ExistsAsync("shell", "projects/a"));
            // A new instance over the same root lists the remaining key, so the data lives on
            // disk. A null prefix lists every key in the store.
            Assert.Equal(["projects/b"], await new OsUserPersist(root).EnumerateAsync("shell", null));

            await Assert.ThrowsAsync<ArgumentException>(() => persist.SaveStringAsync("shell", "../escape", "x"));
            await Assert.ThrowsAsync<ArgumentException>(() => persist.ReadStringAsync("..", "a"));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
