using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.LocalServices;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class CorePackagesTests
{
    /// <summary>
    /// The core-role packages built so far, as the desktop program's own composition finds them: each bundled default its
    /// CoreRolePolicies name (Program.ResolveBundled*, plugins/&lt;role&gt;-&lt;version&gt;/) is discovered with no problems,
    /// declares its role, and its entry is constructed from the package.
    /// </summary>
    [Fact]
    public async Task The_bundled_core_packages_are_found_where_the_program_expects_them()
    {
        await using var provider = DesktopStartTests.Compose();
        var policies = provider.GetRequiredService<CoreRolePolicies>();
        var found = (await provider.GetRequiredService<PluginDiscovery>().ScanAsync()).Families.SelectMany(family => family.Candidates).ToArray();
        foreach (var role in new[] { "core.themes", "core.tools", "core.session-store", "core.navigation", "core.conversation", "core.git", "core.plugin-management", "core.sessions" })
        {
            var bundled = policies.Get(role).BundledDefault!;
            var candidate = Assert.Single(found, item => item.Key == bundled);
            Assert.Empty(candidate.Problems);
            Assert.Contains(candidate.Manifest.Roles, declared => declared.Id == role);
            var assembly = new PluginAssemblyLoader(new UnsupportedNativeImageInspector())
                .Prepare(bundled.SourceLocation, candidate.Manifest.Entry, candidate.Manifest.Exports, dependencies: candidate.Manifest.Dependencies);
            Assert.IsAssignableFrom<AgentPlugin>(assembly.Construct());
            assembly.RequestUnload();
        }
    }

    /// <summary>
    /// The Memory session store as the desktop bundles it: found under the program's bundled root as a core.session-store
    /// candidate with no problems, its package carrying its own search service (service/, validated as core package
    /// retention validates it), the package folder the store hands SearchClientRuntime.
    /// </summary>
    [Fact]
    public async Task The_Memory_session_store_is_a_session_store_candidate_with_its_search_service()
    {
        await using var provider = DesktopStartTests.Compose();
        var found = (await provider.GetRequiredService<PluginDiscovery>().ScanAsync()).Families
            .Single(family => family.PluginId == "taldenix.memory.sessions").Candidates.Single();
        Assert.Empty(found.Problems);
        Assert.Contains(found.Manifest.Roles, declared => declared.Id == "core.session-store");
        Assert.NotEmpty(await CorePackageRetention.ReadAndValidateServiceDigestAsync(found.Key.SourceLocation));
        var service = ServicePackageManifest.Parse(await File.ReadAllBytesAsync(Path.Combine(found.Key.SourceLocation, "service", "manifest.json")));
        Assert.Equal("Taldenix.Search.Service", service.EntryPoint);
    }

    /// <summary>
    /// At quit each bundled session store retires after core.sessions, which reads it until it retires (the Memory store
    /// retired first: core.sessions then met it disposed and held its generation past the unload deadline), and before
    /// core.inference, whose codec it uses.
    /// </summary>
    [Fact]
    public async Task At_quit_the_session_stores_retire_between_core_sessions_and_core_inference()
    {
        await using var provider = DesktopStartTests.Compose();
        var candidates = (await provider.GetRequiredService<PluginDiscovery>().ScanAsync()).Families.SelectMany(family => family.Candidates).ToArray();
        int Stage(string role) => candidates.Where(item => item.Manifest.Roles.Any(declared => declared.Id == role))
            .Select(item => PluginRuntimeOperations.ShutdownStage(item.Manifest.Roles)).Distinct().Single();
        Assert.True(Stage("core.sessions") < Stage("core.session-store"));
        Assert.True(Stage("core.session-store") < Stage("core.inference"));
    }
}
