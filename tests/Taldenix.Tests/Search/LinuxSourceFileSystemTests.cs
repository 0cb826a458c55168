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
            File.CreateSymbolicLink(Path.Combine(root, "link.md"), note);
            var files = new LinuxSourceFileSystem();

            var probe = await files.ProbeAsync(note);
            Assert.Equal(PathProbeState.Present, probe.State);
            Assert.Equal(SourceEntryKind.File, probe.Path.Kind);
            Assert.Equal(5, probe.Path.ByteLength);
            Assert.Equal(SourceEntryKind.Directory, (await files.ProbeAsync(Path.Combine(root, "docs"))).Path.Kind);
            var link = await files.ProbeAsync(Path.Combine(root, "link.md"));
            Assert.Equal(SourceEntryKind.SymbolicLink, link.Path.Kind);
            Assert.Equal(note, link.Path.Locator);
            Assert.Equal(PathProbeState.Missing, (await files.ProbeAsync(Path.Combine(root, "gone.md"))).State);

            var listed = await files.ListAsync(root);
            // As on macOS, a listed link reports its target's path.
            Assert.Equal([SourceEntryKind.File, SourceEntryKind.Directory, SourceEntryKind.SymbolicLink],
                listed.Entries.Select(entry => entry.Kind).Order().ToArray());
            await using var stream = await files.OpenReadAsync(note);
            Assert.Equal("hello", await new StreamReader(stream).ReadToEndAsync());
            Assert.True(files.Contains(root, note));
            Assert.False(files.Contains(Path.Combine(root, "docs"), note));
        }
        finally { Directory.Delete(root, true); }
    }
}
