/*
 * Exercises LinuxSourceFileSystem against real temporary folders. ProbeAsync tells present from
 * missing and reports the kind and size of an entry, and for a link it reports the target as the
 * Locator. ListAsync and OpenReadAsync work on the same folder, and Contains checks whether a path
 * lies under a root. The second test starts a watch on a path two levels below a temporary root
 * before either level exists, then reads hints until a Reconcile hint names the target. Each test
 * deletes its root in finally.
 */
using Taldenix.Search.Platform;
using Taldenix.Search.Platform.SystemIO;
using Xunit;

namespace Taldenix.Tests.Search;

public sealed class LinuxSourceFileSystemTests
{
    /// <summary>Probes tell files, folders, links and missing entries apart; listing and reading go through the same root rules.</summary>
    [Fact]
    public async Task ProbesListsAndReadsASourceFolder()
    {
        var root = Directory.CreateTempSubdirectory("taldenix-src-").FullName;
        try
        {
            var note = Path.Combine(root, "note.md");
            await File.WriteAllTextAsync(note, "hello");
            Directory.CreateDirectory(Path.Combine(root, "docs"));
            // The link points at note, so its probe below reports note as its Locator.
            File.CreateSymbolicLink(Path.Combine(root, "link.md"), note);
            var files = new LinuxSourceFileSystem();

            var probe = await files.ProbeAsync(note);
            Assert.Equal(PathProbeState.Present, probe.State);
            Assert.Equal(SourceEntryKind.File, probe.Path.Kind);
            // 5 is the byte length of "hello".
            Assert.Equal(5, probe.Path.ByteLength);
            Assert.Equal(SourceEntryKind.Directory, (await files.ProbeAsync(Path.Combine(root, "docs"))).Path.Kind);
            var link = await files.ProbeAsync(Path.Combine(root, "link.md"));
            Assert.Equal(SourceEntryKind.SymbolicLink, link.Path.Kind);
            Assert.Equal(note, link.Path.Locator);
            // A path that does not exist probes as Missing rather than throwing.
            Assert.Equal(PathProbeState.Missing, (await files.ProbeAsync(Path.Combine(root, "gone.md"))).State);

            var listed = await files.ListAsync(root);
            // As on macOS, a listed link reports its target's path.
            Assert.Equal([SourceEntryKind.File, SourceEntryKind.Directory, SourceEntryKind.SymbolicLink],
                listed.Entries.Select(entry => entry.Kind).Order().ToArray());
            await using var stream = await files.OpenReadAsync(note);
            Assert.Equal("hello", await new StreamReader(stream).ReadToEndAsync());
            Assert.True(files.Contains(root, note));
            // note sits in root, not in docs, so docs does not contain it.
            Assert.False(files.Contains(Path.Combine(root, "docs"), note));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>A watched folder that does not exist yet is watched once it appears, even when the folder above it appears first.</summary>
    [Fact]
    public async Task AMissingFolderIsWatchedOnceItAppearsBelowANewFolder()
    {
        var root = Directory.CreateTempSubdirectory("taldenix-watch-").FullName;
        try
        {
            var between = Path.Combine(root, "a");
            var target = Path.Combine(between, "b");
            await using var watch = await new LinuxSourceFileSystem().WatchAsync([new WatchTarget(target, true)]);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The same ten-second token bounds the whole enumeration, so a hint that never comes
            // cancels MoveNextAsync instead of hanging.
            await using var hints = watch.ReadAsync(timeout.Token).GetAsyncEnumerator(timeout.Token);
            Directory.CreateDirectory(between);
            // Hints are skipped until one names folder a, which shows the watch has noticed the
            // folder above the target.
            while (await hints.MoveNextAsync() && hints.Current.Locator != between) { }
            // A short pause between creating a and b, so the two folders appear separately.
            await Task.Delay(300);
            Directory.CreateDirectory(target);
            // The loop stops on the Reconcile hint for the target or when the stream ends, and the
            // assert below tells the two apart.
            while (await hints.MoveNextAsync() && (hints.Current.Kind, hints.Current.Locator) != (SourceHintKind.Reconcile, target)) { }
            Assert.Equal((SourceHintKind.Reconcile, target), (hints.Current.Kind, hints.Current.Locator));
        }
        finally { Directory.Delete(root, true); }
    }
}
