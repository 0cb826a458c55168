/*
 * These tests cover the extension protocol over two in-memory pipes that are wired crosswise. The
 * host writes to toExtension and reads from toHost, and ExtensionRuntime does the opposite. The
 * runtime loads the extension type by name and calls the host's initialize. If the host answers,
 * the runtime loads the extension and sends initialized. A shutdown request followed by an exit
 * notification then ends the run with ExitedCode. The extension classes record what happened in
 * static properties, because the runtime creates the instances itself.
 */
using System.IO.Pipelines;
using StreamJsonRpc;
using Taldenix.Agent.Extensions;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Extensions;

public sealed class ExtensionProtocolTests
{
    [Fact]
    public async Task ExtensionRuntimeHandshakesLoadsAndExitsOverAPairOfPipes()
    {
        Pipe toExtension = new(), toHost = new();
        HostSide host = new();
        using JsonRpc hostConnection = ExtensionConnection.Create(toExtension.Writer.AsStream(), toHost.Reader.AsStream());
        ExtensionConnection.AddTarget(hostConnection, host);
        // The host target is added before listening starts, so the runtime's first initialize call
        // already has a handler.
        hostConnection.StartListening();

        Task<int> run = ExtensionRuntime.RunAsync(typeof(ProbeExtension).Assembly, typeof(ProbeExtension).FullName!,
            toExtension.Reader.AsStream(), toHost.Writer.AsStream());

        // The test waits for the initialized notification, which the runtime sends after loading,
        // before checking what OnLoad saw.
        await host.Initialized.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(ExtensionApiVersion.Current, host.Request!.ApiVersion);
        // The id that OnLoad read comes from the ExtensionIdentity in the host's InitializeResult.
        Assert.Equal("probe.extension", ProbeExtension.LoadedAs);

        // The extension has to be asked to shut down before the exit notification, so that
        // OnShutdown runs and the run returns ExitedCode.
        await hostConnection.InvokeWithParameterObjectAsync<EmptyResult>("shutdown", new { });
        await hostConnection.NotifyAsync("exit");
        Assert.Equal(ExtensionRuntime.ExitedCode, await run.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(ProbeExtension.ShutDown);
    }

    [Fact]
    public async Task AnExtensionTheApplicationRefusesFailsWithoutLoading()
    {
        Pipe toExtension = new(), toHost = new();
        using JsonRpc hostConnection = ExtensionConnection.Create(toExtension.Writer.AsStream(), toHost.Reader.AsStream());
        // The refusing host throws from initialize. The runtime then ends with FailedCode and
        // never calls OnLoad.
        ExtensionConnection.AddTarget(hostConnection, new RefusingHost());
        hostConnection.StartListening();

        int code = await ExtensionRuntime.RunAsync(typeof(RefusedExtension).Assembly, typeof(RefusedExtension).FullName!,
            toExtension.Reader.AsStream(), toHost.Writer.AsStream()).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(ExtensionRuntime.FailedCode, code);
        Assert.False(RefusedExtension.Loaded);
    }

    private sealed class RefusingHost
    {
        [JsonRpcMethod("initialize")]
        public InitializeResult Initialize(InitializeParams request) =>
            throw new InvalidOperationException($"API {request.ApiVersion} is not supported.");
    }

    [Fact]
    public void ApiVersionsAreCompatibleOnlyWithTheSameMajorAndNoNewerMinor()
    {
        // The first argument is the host's version and the second is the extension's. A host at
        // 2.3 accepts 2.3 and the older minor 2.1. It rejects the newer minor 2.4, another major
        // version, a three-part version and a negative number.
        Assert.True(ExtensionApiVersion.IsCompatible("2.3", "2.3"));
        Assert.True(ExtensionApiVersion.IsCompatible("2.3", "2.1"));
        Assert.False(ExtensionApiVersion.IsCompatible("2.3", "2.4"));
        Assert.False(ExtensionApiVersion.IsCompatible("2.3", "3.0"));
        Assert.False(ExtensionApiVersion.IsCompatible("2.3", "2.3.0"));
        Assert.False(ExtensionApiVersion.IsCompatible("2.3", "-2.3"));
    }

    /// <summary>Answers the handshake the way the application does.</summary>
    private sealed class HostSide
    {
        public InitializeParams? Request { get; private set; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        /// thread that dispatches RPC calls.
        /// </summary>
        public TaskCompletionSource Initialized { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        [JsonRpcMethod("initialize")]
        public InitializeResult Initialize(InitializeParams request)
        {
            Request = request;
            // The host records the request before checking its version, so a test can read it even
            // when the check fails.
            if (!ExtensionApiVersion.IsCompatible(ExtensionApiVersion.Current, request.ApiVersion))
                throw new InvalidOperationException("Incompatible extension API.");
            return new InitializeResult(
                ExtensionApiVersion.Current,
                new ExtensionIdentity("probe.extension", "1.0.0"),
                new ProcessCapabilities(new HashSet<ProcessIoMode>(), false, false, false,
                    new SandboxCapabilities("none", false, new HashSet<CommandSandboxLevel>(), false)),
                new PluginSettingsDefinition("probe.extension", "Probe", []),
                null!);
        }

        [JsonRpcMethod("initialized")]
        public void OnInitialized() => Initialized.TrySetResult();
    }
}

/// <summary>
/// The runtime creates this class from its type name. The statics let the test see that OnLoad and
/// OnShutdown ran.
/// </summary>
public sealed class ProbeExtension : AgentExtension
{
    public static string? LoadedAs { get; private set; }
    public static bool ShutDown { get; private set; }

    public override ValueTask OnLoad(CancellationToken cancellationToken)
    {
        LoadedAs = Context.Extension.Id;
        return ValueTask.CompletedTask;
    }

    public override ValueTask OnShutdown(CancellationToken cancellationToken)
    {
        ShutDown = true;
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// This class sets Loaded only if OnLoad runs, which lets the test show that a refused handshake
/// never loads it.
/// </summary>
public sealed class RefusedExtension : AgentExtension
{
    public static bool Loaded { get; private set; }

    public override ValueTask OnLoad(CancellationToken cancellationToken)
    {
        Loaded = true;
        return ValueTask.CompletedTask;
    }
}
