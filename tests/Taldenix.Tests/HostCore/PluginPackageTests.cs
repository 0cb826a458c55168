using System.Collections.Immutable;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class PluginPackageTests
{
    private const string Source = """
        using System.IO;
        using System.Threading;
        using System.Threading.Tasks;
        using Taldenix.Agent.Plugin;

        namespace Sample;

        public sealed class SamplePlugin : AgentPlugin
        {
            public override ValueTask OnLoad(CancellationToken cancellationToken) => Note("load");
            public override ValueTask Start(CancellationToken cancellationToken) => Note("start");
            public override ValueTask Stop(CancellationToken cancellationToken) => Note("stop");
            private ValueTask Note(string step) { File.AppendAllText(Path.Combine(Context.PackageDirectory, "steps.txt"), step + "\n"); return ValueTask.CompletedTask; }
        }
        """;

    /// <summary>Builds a package folder: the plugin's assembly, compiled against the host library, and its plugin.json.</summary>
    internal static string WritePackage(string id, string version)
    {
        // The desktop's platform module installs these at startup.
        PathRules.Use(SdkPlatform.CreatePathRules());
        string folder = Directory.CreateTempSubdirectory("taldenix-plugin-").FullName;
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Where(path => Path.GetFileName(path).StartsWith("System.", StringComparison.Ordinal) || Path.GetFileName(path) is "netstandard.dll" or "mscorlib.dll")
            .Append(typeof(AgentPlugin).Assembly.Location)
            .Select(path => MetadataReference.CreateFromFile(path));
        var compilation = CSharpCompilation.Create("Sample.Plugin", [CSharpSyntaxTree.ParseText(Source)], references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var emitted = compilation.Emit(Path.Combine(folder, "Sample.Plugin.dll"));
        Assert.True(emitted.Success, string.Join("\n", emitted.Diagnostics));
        Version contract = PluginContractCompatibility.RecommendedMinimumVersion;
        File.WriteAllText(Path.Combine(folder, "plugin.json"), $$"""
            {
              "manifestVersion": 1,
              "id": "{{id}}",
              "name": "Sample",
              "version": "{{version}}",
              "description": "A plugin the test builds",
              "contractVersion": "{{contract.Major}}.{{contract.Minor}}",
              "entry": { "assembly": "Sample.Plugin.dll", "type": "Sample.SamplePlugin" }
            }
            """);
        return folder;
    }

    [Fact]
    public async Task PackageFolderLoadsItsEntryIntoItsOwnContextThroughItsManifest()
    {
        string folder = WritePackage("com.example.sample", "1.0.0.0");
        try
        {
            PluginManifest manifest;
            await using (var stream = File.OpenRead(Path.Combine(folder, "plugin.json")))
                manifest = await PluginManifestReader.ReadAsync(stream);
            Assert.Equal(("com.example.sample", "1.0.0.0", "Sample.SamplePlugin"), (manifest.Id, manifest.Version, manifest.Entry.Type));

            IPluginAssembly package = new PluginAssemblyLoader(new UnsupportedNativeImageInspector()).Prepare(folder, manifest.Entry,
                manifest.Exports, default, manifest.Dependencies);
            AgentPlugin plugin = package.Construct();

            // The entry lives in a collectible context of its own, over the host's AgentPlugin.
            AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(plugin.GetType().Assembly)!;
            Assert.True(context.IsCollectible);
            Assert.NotSame(AssemblyLoadContext.Default, context);
            Assert.Equal(Path.Combine(folder, "Sample.Plugin.dll"), plugin.GetType().Assembly.Location);
            // A generation constructs its entry once.
            Assert.Throws<InvalidOperationException>(() => package.Construct());
            Assert.NotNull(package.RequestUnload());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
