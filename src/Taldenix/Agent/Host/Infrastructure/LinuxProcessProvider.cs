using System.Collections.Frozen;
using System.Diagnostics;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The command provider on Linux. The host's sandbox engine here is bubblewrap (/usr/bin/bwrap, the
/// OS tool that plays sandbox-exec's part on macOS): when it is installed and its probe passes, every
/// level is offered and each confined level runs inside it; without it only full access, the level
/// that asks for no confinement, runs, and read-only and workspace-write are refused. Processes run
/// through the same starter and POSIX session as on macOS.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxProcessProvider : ICommandSandboxProvider
{
    private const string SandboxName = "bubblewrap";
    private static readonly IReadOnlySet<CommandSandboxLevel> FullOnly =
        new[] { CommandSandboxLevel.DangerFullAccess }.ToFrozenSet();
    private static readonly IReadOnlySet<CommandSandboxLevel> Levels = Enum.GetValues<CommandSandboxLevel>().ToFrozenSet();
    private readonly SandboxedProcessStarter starter;
    private readonly IProcessTable processTable;
    private readonly string terminalLauncher;
    private readonly string? unconfined;

    internal LinuxProcessProvider(
        IProcessTable processTable,
        string terminalLauncher,
        ProcessPathEnvironment? pathEnvironment = null,
        Func<HostScopeTarget, CancellationToken, Task<string?>>? scopeTemporaryDirectory = null,
        Func<CancellationToken, Task<DataStoreDenial?>>? dataStores = null)
    {
        starter = new SandboxedProcessStarter(64, pathEnvironment, scopeTemporaryDirectory, dataStores);
        this.processTable = processTable;
        this.terminalLauncher = terminalLauncher;
        // Probing runs once at construction, as on macOS, so the levels never change afterwards.
        unconfined = Probe(processTable);
        Capabilities = unconfined is null
            ? new SandboxCapabilities("Linux bubblewrap", true, Levels, true)
            : new SandboxCapabilities("Linux (no sandbox)", true, FullOnly, false);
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
            unconfined is not null
                ? "This host has no command sandbox on Linux (" + unconfined + "), so it runs commands only with full access, not at {level}."
                : PosixSandboxProbe.LevelUnsupported(SandboxName),
            (temporaryDirectory, denial, pathResult, token) =>
                Task.FromResult<IStartingProcess>(PosixProcessSession.Start(
                    () => LinuxProcessLaunch.Create(request, temporaryDirectory, terminalLauncher, pathResult, denial),
                    processTable, owner, shutdownGracePeriod, request.OutputRetention, token)),
            cancellationToken);

    /// <summary>Null when bubblewrap can confine a command here, else why it cannot.</summary>
    private static string? Probe(IProcessTable processTable)
    {
        if (!File.Exists(LinuxProcessLaunch.SandboxExecutable))
            return LinuxProcessLaunch.SandboxExecutable + " was not found";
        return PosixSandboxProbe.Probe(new ProcessStartInfo
        {
            FileName = LinuxProcessLaunch.SandboxExecutable,
            StartDetached = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "--cap-drop", "ALL", "--ro-bind", "/", "/", "--dev", "/dev", "--proc", "/proc", "/bin/true" }
        }, processTable, SandboxName);
    }
}

/// <summary>
/// One launch: the command itself at full access, or the command inside bubblewrap at a confined
/// level; for a terminal, the helper's terminal mode takes the device as its controlling terminal
/// and then becomes that command.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxProcessLaunch : IProcessLaunch
{
    internal const string SandboxExecutable = "/usr/bin/bwrap";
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
        string terminalLauncher, ProcessPathResult? pathResult, DataStoreDenial? denial = null)
    {
        var plan = SandboxLaunchPlan.Capture(request, temporaryDirectory, pathResult, Executables, denial);
        var executable = plan.Executable
            ?? throw new FileNotFoundException($"The executable '{request.Executable}' was not found on the command's PATH.");
        var sandboxed = plan.Policy.SandboxLevel != CommandSandboxLevel.DangerFullAccess;
        IPseudoTerminalDevice? terminal = null;
        try
        {
            if (request.IoMode is ProcessIoMode.PseudoTerminal or ProcessIoMode.Terminal or ProcessIoMode.InteractiveTerminal)
                terminal = Terminals.Open(request.InitialSize ?? new TerminalSize(80, 24));
            // StartDetached gives the child a session of its own, so the whole tree can be signalled
            // by group and settled by session.
            var start = new ProcessStartInfo
            {
                FileName = terminal is null ? sandboxed ? SandboxExecutable : executable : terminalLauncher,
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
                start.ArgumentList.Add(sandboxed ? SandboxExecutable : executable);
            }
            if (sandboxed)
            {
                foreach (var argument in Confinement(plan)) start.ArgumentList.Add(argument);
                start.ArgumentList.Add(executable);
            }
            foreach (var argument in plan.Arguments) start.ArgumentList.Add(argument);
            PosixLaunchEnvironment.ApplyEnvironment(plan, start);
            return new LinuxProcessLaunch(start, plan.Policy, terminal);
        }
        catch
        {
            terminal?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The bubblewrap arguments for a confined level. Later mounts cover earlier ones: the whole
    /// file system read-only with no capabilities left (so nothing inside can remount it); where
    /// reads are scoped, the user and volume folders hidden and the readable roots shown again;
    /// the writable roots (the temporary folder among them) writable; the write-denied roots
    /// read-only again; and the data stores hidden and read-only, last, so they win.
    /// </summary>
    private static IEnumerable<string> Confinement(SandboxLaunchPlan plan)
    {
        string[] arguments = ["--cap-drop", "ALL", "--ro-bind", "/", "/", "--dev", "/dev", "--proc", "/proc"];
        if (plan.ReadableRoots is { } readable)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] hidden = [.. new[] { "/home", "/root", "/mnt", "/media", home }
                .Where(folder => folder.Length > 1 && Directory.Exists(folder)).Select(ToolPaths.Real).Distinct(StringComparer.Ordinal)];
            arguments = [.. arguments,
                .. hidden.Where(folder => !hidden.Any(other => other != folder && PathContainment.IsWithin(folder, other)))
                    .SelectMany(folder => new[] { "--tmpfs", folder }),
                .. readable.SelectMany(root => new[] { "--ro-bind-try", root, root })];
        }
        string[] stores = [.. new[] { plan.DataStoreRoot }.Concat(plan.DataStores)
            .OfType<string>().Where(Directory.Exists).Distinct(StringComparer.Ordinal)];
        return [.. arguments,
            .. plan.WritableRoots.SelectMany(root => new[] { "--bind-try", root, root }),
            .. plan.WriteDeniedRoots.SelectMany(root => new[] { "--ro-bind-try", root, root }),
            .. stores.SelectMany(store => new[] { "--tmpfs", store, "--remount-ro", store }),
            .. plan.Policy.NetworkAllowed ? Array.Empty<string>() : ["--unshare-net"],
            "--chdir", plan.WorkingDirectory, "--"];
    }

    public void Started(int processId)
    {
    }

    public void Dispose() => Terminal?.Dispose();
}
