using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class PluginRuntimeTests
{
    /// <summary>
    /// A bundled package (plugins/taldenix.build-targets-1.0.0.0) is inspected, created, loaded, initialized and
    /// published by the host's own generation factory and executor, and its tool runs through the published binding
    /// with a physical file scope and the invocation's permission policy.
    /// </summary>
    [Fact]
    public async Task TheRuntimeLoadsABundledPackageAndItsToolRuns()
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        string home = Directory.CreateTempSubdirectory("runtime-").FullName;
        string bundled = Path.Combine(AppContext.BaseDirectory, "plugins");
        await using var provider = RuntimeComposition.Build(home, bundled);
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        var publication = provider.GetRequiredService<PluginPublicationState>();
        await provider.GetRequiredService<PluginJournal>().InitializeAsync();
        var candidate = new CandidateKey("taldenix.build-targets", "1.0.0.0", Path.Combine(bundled, "taldenix.build-targets-1.0.0.0"));

        var prepared = await factory.InspectCandidateAsync(candidate);
        await using var activation = await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None);
        var published = await activation.InitializeAsync(false, CancellationToken.None);
        Assert.Equal(candidate, published!.Candidate);
        // The manifest describes each parameter of the tool, so the publication keeps it and an agent run is offered it.
        Assert.NotNull(PluginToolRunSnapshot.Capture(publication.Current, Guid.NewGuid(), null, null, PermissionMode.Default, null!, []).Find("build_targets"));

        var tool = publication.Current.Generations[candidate.PluginId].ToolSources["workflow"].Instances.Values.Single().Tools["build_targets"];
        using var lease = tool.Acquire()!;
        string workspace = Directory.CreateTempSubdirectory("workspace-").FullName;
        await File.WriteAllTextAsync(Path.Combine(workspace, "tiny.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\" />");
        var policy = new ExecutionPolicy(PermissionMode.Default, CommandSandboxLevel.ReadOnly, false, []);
        var scope = provider.GetRequiredService<IFileScopeFactory>().Create(
            () => new FileScopeSnapshot(workspace, PermissionMode.Default, [new FileRoot(workspace, true)]), _ => Task.FromResult(policy));
        var context = new AgentToolExecutionContext(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call-1", Guid.NewGuid(), null, scope, policy, null!, null!)
            { OperationPolicy = new InvocationOperationPolicy([], policy, workspace, Path.Combine(home, "data")) };
        var result = await lease.Handler.ExecuteAsync(JsonElement.Parse("{}"), tool.BindContext(context), CancellationToken.None);

        string text = result.StructuredContent!.Value.GetRawText();
        Assert.Contains("\"succeeded\"", text);
        Assert.Contains("tiny.csproj", text);
    }

    /// <summary>
    /// A core provider's generation, as the factory makes it (its events open only on promotion, with the other
    /// providers'), admits the core data journal's handoff while it activates: the import of a pending handoff (the
    /// session store coming back after a failed switch) runs there. Ordinary callbacks still wait for the events.
    /// </summary>
    [Fact]
    public async Task A_core_provider_takes_its_handoff_before_its_events_open()
    {
        await using var generation = new PluginGenerationLifetime("com.dortevel.agent.session-store.sqlite", "1.0.0.0",
            AppContext.BaseDirectory, Guid.NewGuid(), Serilog.Log.Logger);
        Assert.False(generation.TryEnter(PluginInvocationKind.Callback, out _));
        Assert.True(generation.TryEnter(PluginInvocationKind.Handoff, out var handoff));
        handoff.Dispose();
    }
}
