/*
 * Runs GitTool against a real repository made with git init in a temp folder. The tool gets a
 * context whose file scope and process access are built by Host.Of from per-method delegates: the
 * scope reports the folder as its only root and answers directory lookups from the real disk, and
 * process starts launch real child processes. The tests check status output, refusal of -C outside
 * the roots, argument validation without running Git, that a joined --git-dir survives path
 * checking, and that fences taken on GitMutationFence finish when the mutation is disposed.
 */
using System.Diagnostics;
using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Host.Git.Tools;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Plugins;
using Xunit;
using Host = Taldenix.Tests.Plugins.BuildToolTests.Host;

namespace Taldenix.Tests.HostCore;

/// <summary>The git tool (047): one Git command in the session's directories, run through the context's processes.</summary>
public sealed class GitToolTests
{
    /// <summary>
    /// Approves every operation intent, so only the tool's own checks can refuse a call.
    /// </summary>
    private sealed class AllowAll : IToolOperationPolicy
    {
        public Task<OperationDecision> CheckAsync(ToolOperationIntent intent, CancellationToken cancellationToken = default) => Task.FromResult(new OperationDecision(true));
    }

    [Fact]
    public async Task GitRunsInTheWorkingDirectoryAndRefusesFoldersOutsideIt()
    {
        string root = Directory.CreateTempSubdirectory("git-tool-").FullName;
        try
        {
            // The test waits for git init to finish, so the repository exists before a.txt is
            // written into it.
            Process.Start(new ProcessStartInfo("git", ["init", "-q", root]))!.WaitForExit();
            File.WriteAllText(Path.Combine(root, "a.txt"), "a");
            // GetSnapshotAsync reports root as the working directory, with full mode and one root.
            // GetInfoAsync returns a directory entry for existing directories and null for
            // anything else, so a path that is not a directory counts as missing.
            var scope = Host.Of<IFileScope>(new()
            {
                ["GetSnapshotAsync"] = _ => Task.FromResult(new FileScopeSnapshot(root, PermissionMode.Full, [new FileRoot(root, true)])),
                ["GetInfoAsync"] = args => Task.FromResult<FileEntry?>(Directory.Exists((string)args[0]!)
                    ? new FileEntry((string)args[0]!, Path.GetFileName((string)args[0]!), FileEntryKind.Directory, null, null) : null),
            });
            // StartAsync forwards the tool's process request to Start below, which launches a real
            // process.
            var processes = Host.Of<IProcessAccess>(new() { ["StartAsync"] = args => Start((ProcessStartRequest)args[0]!) });
            var context = new AgentToolExecutionContext(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call-1", Guid.NewGuid(), null,
                scope, new ExecutionPolicy(PermissionMode.Full, CommandSandboxLevel.ReadOnly, false, []), processes, null!) { OperationPolicy = new AllowAll() };
            var tool = new GitTool(new ToolImplementation("taldenix.core-git", Guid.NewGuid()));

            var status = await tool.ExecuteAsync(JsonElement.Parse("""{"args":["status","--porcelain"]}"""), context, CancellationToken.None);
            Assert.False(status.Failed, Text(status));
            // Porcelain status lists the untracked file as "?? a.txt".
            Assert.Contains("?? a.txt", Text(status));

            // -C / names the filesystem root, which lies outside the session's only root, so the
            // tool answers with a refusal instead of running Git.
            var outside = await tool.ExecuteAsync(JsonElement.Parse("""{"args":["-C","/","status"]}"""), context, CancellationToken.None);
            Assert.Contains("outside this session's directories; Git did not run.", Text(outside));

            // Empty args produce a message that names args but no exit code, which shows no
            // process was started.
            var empty = await tool.ExecuteAsync(JsonElement.Parse("""{"args":[]}"""), context, CancellationToken.None);
            Assert.Contains("args", Text(empty));
            Assert.DoesNotContain("Exit code", Text(empty));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>A --git-dir joined to its value keeps the option when its checked path replaces it.</summary>
    [Fact]
    public async Task AJoinedGitDirOptionKeepsItsName()
    {
        string root = Directory.CreateTempSubdirectory("git-tool-").FullName;
        try
        {
            Process.Start(new ProcessStartInfo("git", ["init", "-q", root]))!.WaitForExit();
            File.WriteAllText(Path.Combine(root, "a.txt"), "a");
            var scope = Host.Of<IFileScope>(new()
            {
                ["GetSnapshotAsync"] = _ => Task.FromResult(new FileScopeSnapshot(root, PermissionMode.Full, [new FileRoot(root, true)])),
                ["GetInfoAsync"] = args => Task.FromResult<FileEntry?>(Directory.Exists((string)args[0]!)
                    ? new FileEntry((string)args[0]!, Path.GetFileName((string)args[0]!), FileEntryKind.Directory, null, null) : null),
            });
            var processes = Host.Of<IProcessAccess>(new() { ["StartAsync"] = args => Start((ProcessStartRequest)args[0]!) });
            var context = new AgentToolExecutionContext(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call-1", Guid.NewGuid(), null,
                scope, new ExecutionPolicy(PermissionMode.Full, CommandSandboxLevel.ReadOnly, false, []), processes, null!) { OperationPolicy = new AllowAll() };
            var tool = new GitTool(new ToolImplementation("taldenix.core-git", Guid.NewGuid()));

            // The relative path is joined to the option with "=". The tool must keep "--git-dir="
            // when it swaps in the checked path, or Git would read the path as a command.
            var status = await tool.ExecuteAsync(JsonElement.Parse("""{"args":["--git-dir=.git","status","--porcelain"]}"""), context, CancellationToken.None);
            Assert.False(status.Failed, Text(status));
            Assert.Contains("?? a.txt", Text(status));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>Every fence taken while a Git mutation runs ends when that mutation ends.</summary>
    [Fact]
    public async Task TwoFencesBothEndWhenTheMutationEnds()
    {
        var fence = new Taldenix.Agent.Host.Core.Git.GitMutationFence();
        // Enter starts a mutation, and both FenceAsync calls are taken while it runs. Disposing
        // the mutation must complete both; the 10-second limit turns a hang into a failure.
        var mutation = fence.Enter();
        var first = fence.FenceAsync(CancellationToken.None);
        var second = fence.FenceAsync(CancellationToken.None);
        mutation.Dispose();
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Copies the executable, arguments, working directory and environment from the request. A null
    /// environment is treated as empty.
    /// </summary>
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

    /// <summary>
    /// Joins all text content and then any structured JSON, so the assertions find a message in
    /// either place.
    /// </summary>
    private static string Text(AgentToolResult result) =>
        string.Concat(result.Content.OfType<ToolTextContent>().Select(content => content.Text)) + result.StructuredContent?.GetRawText();
}
