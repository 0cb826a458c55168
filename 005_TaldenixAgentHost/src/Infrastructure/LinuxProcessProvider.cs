using System.Collections.Frozen;
using System.Diagnostics;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The command provider on Linux, where the host has no sandbox engine: it starts a command only
/// when its policy is full access, the level that asks for no confinement, and refuses the
/// read-only and workspace-write levels, which it cannot enforce. Processes run through the same
/// starter and POSIX session as on macOS.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxProcessProvider : ICommandSandboxProvider
{
    private const string ProviderName = "Linux (no sandbox)";
    private static readonly IReadOnlySet<CommandSandboxLevel> Levels =
        new[] { CommandSandboxLevel.DangerFullAccess }.ToFrozenSet();
    private readonly SandboxedProcessStarter starter;
    private readonly IProcessTable processTable;
    private readonly string terminalLauncher;

    internal LinuxProcessProvider(
        IProcessTable processTable,
        string terminalLauncher,
        ProcessPathEnvironment? pathEnvironment = null,
        Func<HostScopeTarget, CancellationToken, Task<string?>>? scopeTemporaryDirectory = null)
    {
        starter = new SandboxedProcessStarter(64, pathEnvironment, scopeTemporaryDirectory, null);
        this.processTable = processTable;
        this.terminalLauncher = terminalLauncher;
        Capabilities = new SandboxCapabilities(ProviderName, true, Levels, false);
    }

    public SandboxCapabilities Capabilities { get; }
    public IProcessCatalog Processes => starter.Processes;
    public ProcessCapabilities ProcessCapabilities => PosixSandboxProbe.ProcessCapabilitiesFor(Capabilities);
    public bool BuildStepsRunAtFullAccess => false;

    public Task<IManagedProcessSession> StartAsync(
        SandboxProcessRequest request,
        ResourceOwner owner,
        TimeSpan shutdownGracePeriod,
        CancellationToken cancellationToken = default) =>
        starter.StartAsync(request, Capabilities,
            "This host has no command sandbox on Linux, so it runs commands only with full access, not at {level}.",
            (temporaryDirectory, _, pathResult, token) =>
                Task.FromResult<IStartingProcess>(PosixProcessSession.Start(
                    () => LinuxProcessLaunch.Create(request, temporaryDirectory, terminalLauncher, pathResult),
                    processTable, owner, shutdownGracePeriod, request.OutputRetention, token)),
            cancellationToken);
}

/// <summary>
/// One unconfined launch: the command itself, or, for a terminal, the helper's terminal mode that
/// takes the device as its controlling terminal and then becomes the command.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxProcessLaunch : IProcessLaunch
{
    private static readonly IPseudoTerminalFactory Terminals = new PosixPseudoTerminalFactory();
    private static readonly IExecutableResolver Executables = new PosixExecutableResolver(PosixConstants.Current);

    private LinuxProcessLaunch(ProcessStartInfo start, ExecutionPolicy policy, IPseudoTerminalDevice? terminal)
    {
        StartInfo = start;
        Policy = policy;
        Terminal = terminal;
    }

    public ProcessStartInfo StartInfo { get; }
    public ExecutionPolicy Policy { get; }
    public IPseudoTerminalDevice? Terminal { get; }

    internal static LinuxProcessLaunch Create(SandboxProcessRequest request, string? temporaryDirectory,
        string terminalLauncher, ProcessPathResult? pathResult)
    {
        var plan = SandboxLaunchPlan.Capture(request, temporaryDirectory, pathResult, Executables);
        var executable = plan.Executable
            ?? throw new FileNotFoundException($"The executable '{request.Executable}' was not found on the command's PATH.");
        IPseudoTerminalDevice? terminal = null;
        try
        {
            if (request.IoMode is ProcessIoMode.PseudoTerminal or ProcessIoMode.Terminal or ProcessIoMode.InteractiveTerminal)
                terminal = Terminals.Open(request.InitialSize ?? new TerminalSize(80, 24));
            // StartDetached gives the child a session of its own, so the whole tree can be signalled
            // by group and settled by session.
            var start = new ProcessStartInfo
            {
                FileName = terminal is null ? executable : terminalLauncher,
                WorkingDirectory = plan.WorkingDirectory,
                StartDetached = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            if (terminal is not null)
            {
                start.ArgumentList.Add("terminal");
                start.ArgumentList.Add(terminal.Name);
                start.ArgumentList.Add(executable);
            }
            foreach (var argument in plan.Arguments) start.ArgumentList.Add(argument);
            foreach (var (name, value) in plan.EnvironmentChanges(["TMPDIR"]))
                start.Environment[name] = value;
            return new LinuxProcessLaunch(start, plan.Policy, terminal);
        }
        catch
        {
            terminal?.Dispose();
            throw;
        }
    }

    public void Started(int processId)
    {
    }

    public void Dispose() => Terminal?.Dispose();
}
