/*
 * Provides the macOS command sandbox by running commands under sandbox-exec. The constructor
 * probes sandbox-exec once and fixes the capabilities: on success every CommandSandboxLevel is
 * offered, and on failure none, with the probe's message kept. StartAsync hands the request to the
 * shared SandboxedProcessStarter, together with a callback that takes the temporary folder,
 * data-store denial and path result. The callback builds a MacOsProcessLaunch from them and starts
 * it through PosixProcessSession, using this provider's process table.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Command-sandbox provider using macOS sandbox-exec.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacOsSandboxExecProvider : ICommandSandboxProvider
{
    private const string SandboxName = "sandbox-exec";
    /// <summary>
    /// Includes DangerFullAccess, which MacOsProcessLaunch runs without sandbox-exec.
    /// </summary>
    private static readonly IReadOnlySet<CommandSandboxLevel> Levels = Enum.GetValues<CommandSandboxLevel>().ToFrozenSet();
    private readonly SandboxedProcessStarter starter;
    private readonly IProcessTable processTable;
    private readonly string terminalLauncher;
    private readonly PosixAskpass askpass;

    internal MacOsSandboxExecProvider(
        IProcessTable processTable,
        string terminalLauncher,
        PosixAskpass askpass,
        int endedProcessCapacity = 64,
        ProcessPathEnvironment? pathEnvironment = null,
        Func<HostScopeTarget, CancellationToken, Task<string?>>? scopeTemporaryDirectory = null,
        Func<CancellationToken, Task<DataStoreDenial?>>? dataStores = null)
    {
        starter = new SandboxedProcessStarter(
            endedProcessCapacity, pathEnvironment, scopeTemporaryDirectory, dataStores);
        this.processTable = processTable;
        this.terminalLauncher = terminalLauncher;
        this.askpass = askpass;
        // Probe returns null when healthy and a message otherwise. It runs only here, so this
        // instance's capabilities never change afterwards.
        var unhealthy = Probe(processTable);
        Capabilities = new SandboxCapabilities(
            "macOS sandbox-exec",
            unhealthy is null,
            unhealthy is null ? Levels : new HashSet<CommandSandboxLevel>(),
            unhealthy is null,
            unhealthy);
    }

    public SandboxCapabilities Capabilities { get; }
    public IProcessCatalog Processes => starter.Processes;
    public ProcessCapabilities ProcessCapabilities =>
        PosixSandboxProbe.ProcessCapabilitiesFor(Capabilities);
    public bool BuildStepsRunAtFullAccess => false;
    public Task<IManagedProcessSession> StartAsync(
        SandboxProcessRequest request,
        ResourceOwner owner,
        TimeSpan shutdownGracePeriod,
        CancellationToken cancellationToken = default) =>
        starter.StartAsync(request, Capabilities, PosixSandboxProbe.LevelUnsupported(SandboxName),
            (temporaryDirectory, denial, pathResult, token) =>
                Task.FromResult<IStartingProcess>(PosixProcessSession.Start(
                    () => MacOsProcessLaunch.Create(request, owner, askpass, temporaryDirectory,
                        terminalLauncher, pathResult, denial), processTable, owner,
                    shutdownGracePeriod, request.OutputRetention, token)),
            cancellationToken);

    /// <summary>
    /// First checks that the binary exists. Then it has PosixSandboxProbe run /usr/bin/true under a
    /// profile that allows everything, so a failure points at sandbox-exec rather than at a
    /// restrictive profile.
    /// </summary>
    private static string? Probe(IProcessTable processTable)
    {
        if (!File.Exists(MacOsProcessLaunch.SandboxExecutable))
            return "/usr/bin/sandbox-exec was not found.";
        return PosixSandboxProbe.Probe(new ProcessStartInfo
        {
            FileName = MacOsProcessLaunch.SandboxExecutable,
            StartDetached = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-p", "(version 1)\n(allow default)", "/usr/bin/true" }
        }, processTable, SandboxName);
    }
}
