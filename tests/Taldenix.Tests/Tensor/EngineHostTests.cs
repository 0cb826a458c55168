/*
 * Starts the EngineHost program as a child process with an assembly path, an entry type name and a
 * protocol dialect, and checks its exit codes. Success returns the entry's own value, 2 means a
 * relative path or the wrong dialect, 3 means a missing assembly, type or entry method, and 4
 * means the entry threw. Both entries live in this test assembly so the host can load them from
 * it. Two further tests use the desktop build's bundled inference package: a real host must refuse
 * JSON-RPC initialize for an uninstalled Whisper model, and a settings load must report the
 * instance's refusal.
 */
using System.Diagnostics;
using System.Text.Json;
using StreamJsonRpc;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Host.Inference.Engine.Remote;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.STT.Whisper;
using Xunit;

namespace Taldenix.Tests.Tensor;

/// <summary>An engine entry that echoes its input to the protocol output and exits with 7.</summary>
public static class EchoEngineEntry
{
    public static async Task<int> RunAsync(Stream input, Stream protocolOutput, CancellationToken shutdown)
    {
        // The copy ignores shutdown and runs until input ends.
        await input.CopyToAsync(protocolOutput, CancellationToken.None);
        await protocolOutput.FlushAsync(CancellationToken.None);
        // Returns 7 only if shutdown has been signalled by the time input ends; the first test
        // expects 7, so the host must signal shutdown when its input closes.
        return shutdown.IsCancellationRequested ? 7 : 1;
    }
}

/// <summary>An engine entry that fails.</summary>
public static class FailingEngineEntry
{
    /// <summary>
    /// Throws synchronously instead of returning a faulted task, and the host still has to report
    /// this as exit code 4.
    /// </summary>
    public static Task<int> RunAsync(Stream input, Stream protocolOutput, CancellationToken shutdown) =>
        throw new InvalidOperationException("entry failed on purpose");
}

public sealed class EngineHostTests
{
    /// <summary>
    /// The test assembly's own path, handed to the host as the assembly that holds the entries.
    /// </summary>
    private static readonly string Tests = typeof(EngineHostTests).Assembly.Location;

    [Fact]
    public async Task RunsTheEntryOverItsProtocolStreamsAndReportsItsExit()
    {
        using Process host = Start(Tests, typeof(EchoEngineEntry).FullName!, "agentds-engine/1");
        // One protocol line is written, then standard input is closed so that the echo can finish
        // and the host can exit.
        await host.StandardInput.WriteAsync("engine/ping\n");
        host.StandardInput.Close();
        string echoed = await host.StandardOutput.ReadToEndAsync();
        await host.WaitForExitAsync();
        Assert.Equal("engine/ping\n", echoed);
        Assert.Equal(7, host.ExitCode);
    }

    [Fact]
    public async Task RefusesBadArgumentsAndEntriesWithItsExitCodes()
    {
        // Exit code 2 covers both a relative assembly path and a dialect other than
        // agentds-engine/1.
        Assert.Equal(2, await ExitOf(Start("relative.dll", "Type", "agentds-engine/1")));
        Assert.Equal(2, await ExitOf(Start(Tests, typeof(EchoEngineEntry).FullName!, "agentds-engine/2")));
        // Exit code 3 covers a missing assembly, an unknown type, and a type that exists but is
        // not an entry.
        Assert.Equal(3, await ExitOf(Start(Path.Combine(Path.GetTempPath(), "missing-engine.dll"), "Type", "agentds-engine/1")));
        Assert.Equal(3, await ExitOf(Start(Tests, "No.Such.Entry", "agentds-engine/1")));
        Assert.Equal(3, await ExitOf(Start(Tests, typeof(EngineHostTests).FullName!, "agentds-engine/1")));
        // Exit code 4 means the entry itself threw.
        Assert.Equal(4, await ExitOf(Start(Tests, typeof(FailingEngineEntry).FullName!, "agentds-engine/1")));
    }

    /// <summary>
    /// The engine host beside the desktop, where its layout names it, runs the core.inference package's engine entry
    /// as EngineLauncher starts it, and a model that isn't installed is refused with the library's own reason.
    /// </summary>
    [Fact]
    public async Task TheDesktopsEngineHostRunsThePackagesEntryAndRefusesAMissingModelWithTheLibrarysReason()
    {
        // Walks up from the test output folder to the one that holds Taldenix.sln.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Taldenix.sln"))) root = Path.GetDirectoryName(root)!;
        // Single requires exactly one built desktop dll under
        // build/Taldenix.Agent.Host.Desktop/bin.
        string desktop = Path.GetDirectoryName(Directory.GetFiles(Path.Combine(root, "build", "Taldenix.Agent.Host.Desktop", "bin"),
            "Taldenix.Agent.Host.Desktop.dll", SearchOption.AllDirectories).Single())!;
        // The flat layout, rooted at the desktop's folder, supplies the engine host executable and
        // the bundled plugins root.
        var layout = new FlatAppLayout(desktop, "taldenix.png", string.Empty);
        string package = Path.Combine(layout.BundledPluginsRoot, "inference-1.0.0.0");
        ProcessStartInfo start = new(layout.EngineHostExecutable)
        {
            WorkingDirectory = package, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // The arguments follow the same order as in Start: the entry assembly, the entry type,
        // then the dialect.
        start.ArgumentList.Add(Path.Combine(package, RemoteEngineBinding.LibraryEntryAssembly));
        start.ArgumentList.Add(RemoteEngineBinding.LibraryEntryType);
        start.ArgumentList.Add(EngineHostLaunch.Dialect);
        using Process host = Process.Start(start)!;
        // Standard error is drained in the background so that a full pipe cannot block the host.
        _ = host.StandardError.ReadToEndAsync();
        string store = Directory.CreateTempSubdirectory("engine-store-").FullName;
        // The connection is created with a 64 MiB frame limit and starts listening before any
        // request is sent.
        try
        {
            using JsonRpc connection = EngineConnection.Create(host.StandardInput.BaseStream, host.StandardOutput.BaseStream, new EngineFrames(64 * 1024 * 1024));
            connection.StartListening();
            var pack = TensorSpeechModels.Whisper[0];
            // The first Whisper pack is requested with the automatic backend. The fresh, empty
            // temporary store is passed in both store positions, so nothing is installed there.
            var initialize = new EngineInitialize(3, RemoteEngineBinding.InferenceLibraryVersion(), "tensor-whisper-test", "taldenix.tensor.whisper",
                JsonSerializer.SerializeToElement(new TensorSetupConfiguration("taldenix.tensor.whisper", pack.Key, TensorBackendKind.Auto), TensorJson.SetupConfiguration),
                JsonSerializer.SerializeToElement(pack, TensorJson.ModelPack), store, store, "linux-x64", []);
            // Initialize must fail with a RemoteInvocationException, and the 60-second limit fails
            // the test rather than letting it hang.
            var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() =>
                connection.InvokeWithParameterObjectAsync<EngineInitialized>("engine/initialize", initialize).WaitAsync(TimeSpan.FromSeconds(60)));
            Assert.Equal(-32010, refused.ErrorCode);
            // Only the shape of the message is pinned: the fixed prefix, a parenthesised part and
            // at least one non-space character, so the library's own reason can vary.
            Assert.Matches(@"^The library failed while loading \([^)]+\): \S", refused.Message);
            // The host must exit on its own after the refusal, within 30 seconds.
            await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            Directory.Delete(store, true);
        }
    }

    /// <summary>
    /// "Load now" in a saved engine's settings answers with the refusal its instance reports only as a status once the
    /// load has run (here the host's install check, before any engine starts), so the sheet's notice shows it.
    /// </summary>
    [Fact]
    public async Task LoadNowAnswersWithTheRefusalTheEngineReportsAfterAcceptingTheLoad()
    {
        var provider = new WhisperEngineProvider();
        var pack = TensorSpeechModels.Whisper[0];
        string store = Directory.CreateTempSubdirectory("engine-store-").FullName;
        using var packs = new TensorModelPackManager(new TensorModelCatalog(TensorSpeechModels.Whisper), store);
        // The instance's start delegate throws "<model> is not installed." for any model, standing
        // for the host's install check.
        await using var instance = new RemoteSpeechInstance("tensor-whisper-test", TensorBackendKind.Auto,
            (model, _, _) => throw new InvalidOperationException($"{model} is not installed."), provider.Definition.Setup.Implementation);
        // The listing reports the pack as installed, so the refusal can only come from the
        // instance when the load actually runs.
        var manager = provider.CreateSettingsManager(new NoCommit(), packs,
            TensorModelList.Fixed(new TensorModelListing(store, [new TensorListedModel(pack, SetupInstallState.Installed, null, null)], null)), instance);
        var settings = await manager.OpenAsync(new SetupConfigurationIdentity(SetupChangeIntent.Edit, "tensor-whisper-test", "1"),
            new TensorSetupConfiguration(provider.Definition.Setup.Implementation.Id, pack.Key, TensorBackendKind.Auto));
        // RunAsync("load") must come back Failed, with the instance's message as its single issue.
        var result = await manager.RunAsync(settings, "load").WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(SetupActionState.Failed, result.State);
        Assert.Equal($"{pack.Key} is not installed.", Assert.Single(result.Issues!).Message);
        Directory.Delete(store, true);
    }

    /// <summary>
    /// Throws if called, so a commit reached during the load test fails it.
    /// </summary>
    private sealed class NoCommit : ISetupCommitTarget<TensorSetupChanges>
    {
        public Task<SetupCommitResult> CommitAsync(TensorSetupChanges changes, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Closes standard input before waiting, so a host that would read input is not left waiting.
    /// The using block disposes the process once the exit code has been read.
    /// </summary>
    private static async Task<int> ExitOf(Process process)
    {
        using (process)
        {
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }

    private static Process Start(params string[] arguments)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Taldenix.sln"))) root = Path.GetDirectoryName(root)!;
        // The EngineHost dll is run through dotnet, and Single requires exactly one copy under the
        // build folder.
        string bin = Path.Combine(root, "build", "Taldenix.Agent.Host.EngineHost", "bin");
        string program = Directory.GetFiles(bin, "Taldenix.Agent.Host.EngineHost.dll", SearchOption.AllDirectories).Single();
        ProcessStartInfo start = new("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(program);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }
}
