using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugins.BuildTool;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>build_run and build_result on a tiny project the test writes, run by the real dotnet through the plugin's own runner.</summary>
public sealed class BuildToolTests
{
    /// <summary>A host service that answers only the members a test names; any other call is a test fault.</summary>
    public class Host : DispatchProxy
    {
        private Dictionary<string, Func<object?[], object?>> members = [];

        public static T Of<T>(Dictionary<string, Func<object?[], object?>> members) where T : class
        {
            T service = Create<T, Host>();
            ((Host)(object)service).members = members;
            return service;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            members.TryGetValue(method!.Name, out var member) ? member(args ?? []) : throw new NotSupportedException(method.Name);
    }

    private sealed class AllowAll : IToolOperationPolicy
    {
        public Task<OperationDecision> CheckAsync(ToolOperationIntent intent, CancellationToken cancellationToken = default) => Task.FromResult(new OperationDecision(true));
    }

    private static IFileScope Disk(string root) => Host.Of<IFileScope>(new()
    {
        ["GetSnapshotAsync"] = _ => Task.FromResult(new FileScopeSnapshot(root, default, [])),
        ["GetInfoAsync"] = args => Task.FromResult(Entry((string)args[0]!)),
        ["ListAsync"] = args => Task.FromResult<IReadOnlyList<FileEntry>>(
            [.. Directory.EnumerateFileSystemEntries((string)args[0]!).Select(Entry).OfType<FileEntry>()]),
        ["OpenReadAsync"] = args => Task.FromResult<Stream>(File.OpenRead((string)args[0]!)),
    });

    private static FileEntry? Entry(string path) =>
        File.Exists(path) ? new FileEntry(path, Path.GetFileName(path), FileEntryKind.File, new FileInfo(path).Length, null)
        : Directory.Exists(path) ? new FileEntry(path, Path.GetFileName(path), FileEntryKind.Directory, null, null) : null;

    private static Task<IProcessSession> Start(ProcessStartRequest request)
    {
        ProcessStartInfo start = new(request.Executable, request.Arguments)
        {
            WorkingDirectory = request.WorkingDirectory,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        foreach (var (name, value) in request.Environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        return Task.FromResult<IProcessSession>(new McpTests.ChildProcess(Process.Start(start)!));
    }

    [Fact]
    public async Task BuildRunReportsACompileErrorOfATinyProjectAndBuildResultReadsTheSameRun()
    {
        // The host installs its path rules at start, as the desktop program does.
        PathRules.Use(SdkPlatform.CreatePathRules());
        var root = Directory.CreateTempSubdirectory("build-").FullName;
        var data = Directory.CreateTempSubdirectory("build-data-").FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "tiny.csproj"),
            """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>""");
        await File.WriteAllTextAsync(Path.Combine(root, "Broken.cs"), "class Broken { int Value => missing; }\n");

        var owner = new ConversationOwner(Guid.NewGuid());
        var session = new SessionSnapshot(owner.Id, Guid.NewGuid(), "build", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false, null!, [], null!,
            false, false, null!, null!, null!, null!) { Kind = ConversationKind.Session, WorkingDirectory = root };
        var scope = Disk(root);
        var sessions = Host.Of<ISessionManager>(new() { ["GetSessionAsync"] = _ => Task.FromResult<SessionSnapshot?>(session) });
        var files = Host.Of<IFileAccess>(new() { ["ForSessionAsync"] = _ => Task.FromResult(scope) });
        var dataStore = Host.Of<IDataStore>(new()
        {
            ["GetDirectoryAsync"] = _ => Task.FromResult(data),
            ["GetSharedTemporaryDirectoryAsync"] = _ => Task.FromResult(data),
        });
        var processes = Host.Of<IProcessAccess>(new()
        {
            ["get_Capabilities"] = _ => new ProcessCapabilities(new HashSet<ProcessIoMode>(), true, true, true, null!),
            ["StartAsync"] = args => Start((ProcessStartRequest)args[0]!),
        });
        var logger = NullLogger.Instance;
        await using var coordinator = new BuildRunCoordinator(dataStore, CancellationToken.None, logger);
        var runner = new BuildActionRunner(coordinator, processes, files, null!, null!, sessions, logger);
        var services = new BuildToolServices(new ToolImplementation("taldenix.build-tool", Guid.NewGuid()), "taldenix.build-tool", coordinator, runner,
            new BuildPager(new CursorStore(CursorStoreLimits.Default, TimeProvider.System)), processes, null!, null!, sessions, logger);
        var context = new AgentToolExecutionContext(owner, Guid.NewGuid(), "call-1", Guid.NewGuid(), null, scope,
            new ExecutionPolicy(PermissionMode.Full, CommandSandboxLevel.ReadOnly, false, []), null!, null!) { OperationPolicy = new AllowAll() };

        var run = (await new BuildRunTool(services).ExecuteAsync(JsonElement.Parse("""
            {"request":{"kind":"dotnet","operation":"build","target":"tiny.csproj","restore":true},"waitMs":300000}
            """), context, CancellationToken.None)).StructuredContent!.Value;
        var text = run.GetRawText();
        Assert.True(text.Contains("CS0103"), text);
        Assert.Contains("Broken.cs", text);
        var runId = run.GetProperty("operationId").GetString()!;

        var result = (await new BuildResultTool(services).ExecuteAsync(JsonElement.Parse($$"""{"runId":"{{runId}}"}"""), context, CancellationToken.None))
            .StructuredContent!.Value.GetRawText();
        Assert.Contains("failed", result);
        Assert.Contains("CS0103", result);
    }
}
