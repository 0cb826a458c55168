using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Persist;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class PluginCatalogTests
{
    [Fact]
    public async Task SavedCatalogFollowsNewBundledBuildsKeepsCoreChoicesAndForgetsVersions()
    {
        string root = Directory.CreateTempSubdirectory("taldenix-catalog-").FullName;
        try
        {
            IPersist persist = new OsUserPersist(root);
            var first = new CandidateKey("com.example.sample", "1.0.0.0", Path.Combine(root, "bundled", "sample-1"));
            // The with-copy keeps the id, so both keys belong to one family and differ only in
            // version and source location.
            var second = first with { Version = "2.0.0.0", SourceLocation = Path.Combine(root, "bundled", "sample-2") };
            var catalog = new PluginCatalog(persist);
            await catalog.InitializeAsync();
            await catalog.ReconcileBundledAsync([new PluginBundledDefault(first, true)], _ => false, default);

            // A later host bundles a new build: a family on the bundled default moves to it.
            var restarted = new PluginCatalog(persist);
            await restarted.InitializeAsync();
            await restarted.ReconcileBundledAsync([new PluginBundledDefault(second, true)], _ => false, default);
            SavedPluginFamily family = Assert.Single(restarted.Current.Families);
            Assert.Equal(second, family.LastResolvedBundled);
            Assert.Equal([second], family.Candidates.Where(candidate => candidate.Enabled).Select(candidate => candidate.Candidate));

            // Only the old build is disabled; a fresh catalog reads the flag back, which shows it
            // was persisted rather than held in memory.
            await restarted.DisableCoreCandidatesAsync([first], default);
            var reread = new PluginCatalog(persist);
            await reread.InitializeAsync();
            Assert.True(reread.IsCoreCandidateDisabled(first));
            Assert.False(reread.IsCoreCandidateDisabled(second));

            // Forgetting returns true only when a candidate was removed, so a second call with the
            // same key returns false and the family keeps just the new build.
            Assert.True(await reread.ForgetCandidateAsync(first, default));
            Assert.False(await reread.ForgetCandidateAsync(first, default));
            Assert.Equal([second], reread.Current.Families.Single().Candidates.Select(candidate => candidate.Candidate));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
