/*
 * Runs the build-tool package end to end against a real dotnet. Within starts a sessions
 * bootstrap, selects the session and sets it to full access, then loads and initializes the plugin
 * generation. It then takes the plugin's workflow tools and prepares a tool run for that session.
 * Each test writes a tiny project into the run's working directory and calls tools by id through
 * Lab.Run. Host fakes any host interface by method name over DispatchProxy, and other test files
 * reuse it. Every awaited step is bounded by Limit, so a hung build fails instead of stalling the
 * suite.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Sessions;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>
/// The build tool as the program runs it: the package loaded from plugins/taldenix.build-tool-1.0.0.0 by the host, over a
/// session the bundled sessions package made (full access, as Linux runs commands), each tool invoked through a prepared
/// plugin tool run of that session, as the host's ToolRunner binds it; the real dotnet builds and tests a tiny project.
/// </summary>
public sealed class BuildToolTests
{
    /// <summary>A host service that answers only the members a test names; any other call is a test fault.</summary>
    public class Host : DispatchProxy
    {
        /// <summary>
        /// Entries are keyed by method name alone, so overloads share one entry and a property
        /// getter is looked up as get_Name.
        /// </summary>
        private Dictionary<string, Func<object?[], object?>> members = [];

        public static T Of<T>(Dictionary<string, Func<object?[], object?>> members) where T : class
        {
            // Create builds a proxy implementing T whose calls all arrive at Invoke. The
            // dictionary is assigned afterwards because the proxy comes from a parameterless
            // constructor.
            T service = Create<T, Host>();
            ((Host)(object)service).members = members;
            return service;
        }

        /// <summary>
        /// A name missing from the dictionary throws NotSupportedException carrying the method
        /// name, which shows which member the code under test needed. Null args reach the member as
        /// an empty array.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            members.TryGetValue(method!.Name, out var member) ? member(args ?? []) : throw new NotSupportedException(method.Name);
    }

    /// <summary>
    /// Four minutes, enough room for a restore and a build of a fresh project.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(4);

    /// <summary>The session's folder, and a call of one build tool through the session's prepared run.</summary>
    private sealed record Lab(string Workspace, Func<string, string, Task<JsonElement>> Run);

    private static Task Within(Func<Lab, Task> test) => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var provider = bootstrap.Provider;
        // As the person does: the session is opened by selecting it, and set to full access.
        await bootstrap.Sessions.SelectSessionAsync(bootstrap.Session.Id).WaitAsync(Limit);
        await bootstrap.Sessions.SetModeAsync(bootstrap.Session.Id, PermissionMode.FullAccess).WaitAsync(Limit);
        const string id = "taldenix.build-tool";
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        // The candidate key points at the package folder beside the test binaries. The id and
        // version in the key must match that folder's name.
        var prepared = await factory.InspectCandidateAsync(new CandidateKey(id, "1.0.0.0", Path.Combine(AppContext.BaseDirectory, "plugins", id + "-1.0.0.0"))).WaitAsync(Limit);
        await using var activation = await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None).WaitAsync(Limit);
        // The publication state read below holds this generation only after initialization.
        await activation.InitializeAsync(false, CancellationToken.None).WaitAsync(Limit);
        // Single expects exactly one instance of the workflow source and throws if there are none
        // or several.
        var tools = provider.GetRequiredService<PluginPublicationState>().Current.Generations[id].ToolSources["workflow"].Instances.Values.Single().Tools;
        // The session's prepared plugin tool run, as the sessions package composes its factory (SessionsComposition).
        var runs = new PluginToolRunFactory(bootstrap.Sessions, provider.GetRequiredService<HostScopes>(), provider.GetRequiredService<PluginPublicationState>(),
            provider.GetRequiredService<ICommandSandboxProvider>(), provider.GetRequiredService<ToolSourceSwitches>(), provider.GetRequiredService<CoreSettings>(),
            provider.GetRequiredService<AgentRunForeground>());
        // Each test gets a fresh run id. The run's working directory is the workspace the tests
        // write into.
        await using var run = await runs.PrepareAsync(bootstrap.Session.Id, Guid.NewGuid(), CancellationToken.None).WaitAsync(Limit);
        var workspace = run.Files.WorkingDirectory;

        async Task<JsonElement> Call(string toolId, string input)
        {
            var tool = tools[toolId];
            // The lease is held for the whole call and released when Call returns.
            using var lease = tool.Acquire()!;
            // The policy is scoped to a .data folder under the workspace and is ended after the
            // handler returns.
            var policy = run.OperationPolicy(Path.Combine(workspace, ".data"));
            var result = await lease.Handler.ExecuteAsync(JsonElement.Parse(input),
                tool.BindContext(run.Context("call-" + Guid.NewGuid().ToString("N"), Host.Of<IToolProgressReporter>([]), policy, [])), CancellationToken.None).AsTask().WaitAsync(Limit);
            policy.End();
            return result.StructuredContent!.Value;
        }
        await test(new Lab(workspace, Call));
    });

    [Fact]
    public Task BuildRunReportsACompileErrorOfATinyProjectAndBuildResultReadsTheSameRun() => Within(async lab =>
    {
        await File.WriteAllTextAsync(Path.Combine(lab.Workspace, "tiny.csproj"),
            """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>""");
        await File.WriteAllTextAsync(Path.Combine(lab.Workspace, "Broken.cs"), "class Broken { int Value => missing; }\n");

        // A wait of 200,000 ms lets build_run return only after the build settles. Its output then
        // already holds CS0103 for the undefined name in Broken.cs.
        var run = await lab.Run("build_run", """{"request":{"kind":"dotnet","operation":"build","target":"tiny.csproj","restore":true},"waitMs":200000}""");
        var text = run.GetRawText();
        Assert.True(text.Contains("CS0103"), text);
        Assert.Contains("Broken.cs", text);
        // The operationId that build_run returns is the runId that build_result and build_cancel
        // take.
        var runId = run.GetProperty("operationId").GetString()!;

        // The $$ prefix makes {{ }} the interpolation holes, so the JSON's single braces stay
        // literal.
        var result = (await lab.Run("build_result", $$"""{"runId":"{{runId}}"}""")).GetRawText();
        Assert.Contains("\"failed\"", result);
        Assert.Contains("CS0103", result);
    });

    [Fact]
    public Task BuildListNamesTheWorkspacesActionAndBuildCancelStopsItsRun() => Within(async lab =>
    {
        Directory.CreateDirectory(Path.Combine(lab.Workspace, ".agent-ds"));
        // The project file declares one build action, wait, whose only command sleeps 300 seconds,
        // so it is still running when cancelled.
        await File.WriteAllTextAsync(Path.Combine(lab.Workspace, ".agent-ds", "project.json"),
            """{"buildActions":[{"name":"wait","description":"Waits a long time.","commands":[{"command":"sleep 300"}]}]}""");

        var listed = await lab.Run("build_list", "{}");
        Assert.Contains("wait", listed.GetProperty("data").GetProperty("actions").GetRawText());

        // A 1,000 ms wait returns while the action is still running, so the result must say
        // running.
        var started = await lab.Run("build_run", """{"request":{"kind":"action","actionName":"wait"},"waitMs":1000}""");
        Assert.True(started.GetRawText().Contains("running"), started.GetRawText());
        var runId = started.GetProperty("operationId").GetString()!;

        var cancelled = await lab.Run("build_cancel", $$"""{"runId":"{{runId}}"}""");
        var data = cancelled.GetProperty("data");
        // Requested, terminal state cancelled and settled together mean the run has ended. The
        // following build_list shows it is still listed.
        Assert.True(data.GetProperty("cancellationRequested").GetBoolean(), cancelled.GetRawText());
        Assert.Equal("cancelled", data.GetProperty("terminalState").GetString());
        Assert.True(data.GetProperty("settled").GetBoolean(), cancelled.GetRawText());
        Assert.Contains(runId, (await lab.Run("build_list", "{}")).GetProperty("data").GetProperty("runs").GetRawText());
    });

    [Fact]
    public Task TestRunRunsATinyTestProjectAndReportsItsPassedAndFailedTests() => Within(async lab =>
    {
        await File.WriteAllTextAsync(Path.Combine(lab.Workspace, "tiny.tests.csproj"), """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><TargetFramework>net10.0</TargetFramework><IsTestProject>true</IsTestProject></PropertyGroup>
              <ItemGroup>
                <PackageReference Include="Microsoft.NET.Test.Sdk" Version="18.0.1" />
                <PackageReference Include="xunit" Version="2.9.3" />
                <PackageReference Include="xunit.runner.visualstudio" Version="3.1.5" />
              </ItemGroup>
            </Project>
            """);
        await File.WriteAllTextAsync(Path.Combine(lab.Workspace, "Sums.cs"), """
            public class Sums
            {
                [Xunit.Fact] public void Adds() => Xunit.Assert.Equal(4, 2 + 2);
                [Xunit.Fact] public void Miscounts() => Xunit.Assert.Equal(5, 2 + 2);
            }
            """);

        // Of the two facts in Sums.cs, Adds passes and Miscounts fails. The counts are therefore
        // one passed and one failed, and the failing name appears in the output.
        var run = await lab.Run("test_run", """{"testProject":"tiny.tests.csproj","selection":{"kind":"all"},"restore":true,"waitMs":200000}""");
        var text = run.GetRawText();
        Assert.True(text.Contains("Miscounts"), text);
        Assert.Contains("\"failed\"", text);
        var tests = run.GetProperty("data").GetProperty("tests");
        // passed must exist and be a number before GetInt32 reads it, so a missing count fails
        // with the whole output as the message.
        Assert.True(tests.TryGetProperty("passed", out var passed) && passed.ValueKind == JsonValueKind.Number, text);
        Assert.Equal(1, passed.GetInt32());
        Assert.Equal(1, tests.GetProperty("failed").GetInt32());
    });
}
