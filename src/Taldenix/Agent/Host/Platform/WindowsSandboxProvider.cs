using Microsoft.Mxc.Sdk.V1;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Platform;

/// <summary>
/// Runs one model-issued command through Windows process isolation via the Mxc container SDK.
///
/// Whether the container can serve a command is probed once, up-front. Where it cannot, the
/// backend declares full access only, and such commands run directly as plain processes.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSandboxProvider : ICommandSandboxProvider
{
    /// <summary>
    /// Passed to the starter with each request, for a level that Capabilities does not list.
    /// </summary>
    private const string LevelUnsupported =
        "This version of Windows has no command sandbox. Install the latest Windows 11 update, then restart Taldenix.";

    private static readonly IExecutableResolver Executables = new WindowsExecutableResolver();

    /// <summary>
    /// Every level is offered only when the probe succeeds; otherwise FullOnly is offered, and only
    /// bypass-sandbox commands are accepted.
    /// </summary>
    private static readonly IReadOnlySet<CommandSandboxLevel> AllLevels =
        Enum.GetValues<CommandSandboxLevel>().ToFrozenSet();
    private static readonly IReadOnlySet<CommandSandboxLevel> FullOnly =
        new[] { CommandSandboxLevel.DangerFullAccess }.ToFrozenSet();

    private readonly SandboxedProcessStarter starter;
    private readonly string installTree;
    private readonly string settingsHome;

    private readonly string? profile;

    /// <summary>
    /// Grants the container access it needs and probes whether this machine can serve a command
    /// from the container at all, once, up-front: a command that lands in the sandbox must not be
    /// the first to discover it cannot run.
    /// <paramref name="underService"/> decides <see cref="BuildStepsRunAtFullAccess"/>.
    /// </summary>
    public WindowsSandboxProvider(
        string installTree,
        string settingsHome,
        int endedProcessCapacity = 64,
        ProcessPathEnvironment? pathEnvironment = null,
        Func<HostScopeTarget, CancellationToken, Task<string>>? scopeTemporaryDirectory = null,
        Func<CancellationToken, Task<DataStoreDenial>>? dataStores = null,
        bool underService = false
    )
    {
        starter = new SandboxedProcessStarter(
            endedProcessCapacity,
            pathEnvironment,
            scopeTemporaryDirectory,
            dataStores
        );
        this.installTree = installTree;
        this.settingsHome = settingsHome;
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile path leaves profile null, and then Container denies no profile entries
        // at all.
        profile = folder.Length > 0 ? PathRules.Current.Resolve(folder) : null;
        BuildStepsRunAtFullAccess = underService;
        // Access is granted before the probe, so the probe runs with the same grant the real
        // commands rely on.
        WindowsContainerAccess.Grant();
        var unavailable = Probe();
        if (unavailable is not null)
        {
            Log.Warning(
                "Windows process isolation is unavailable, so only Full access commands run: {Reason}",
                unavailable
            );
        }
        Capabilities = new SandboxCapabilities(
            "Windows process isolation",
            true,
            unavailable is null ? AllLevels : FullOnly,
            false
        );
    }

    public IProcessCatalog Processes => starter.Processes;
    public SandboxCapabilities Capabilities { get; }
    public ProcessCapabilities ProcessCapabilities => new(
        new[] { ProcessIoMode.None, ProcessIoMode.Terminal }.ToFrozenSet(),
        false,
        true,
        true,
        Capabilities);

    public bool BuildStepsRunAtFullAccess { get; }

    public Task<IManagedProcessSession> StartAsync(
        SandboxProcessRequest request,
        ResourceOwner owner,
        TimeSpan shutdownGracePeriod,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(owner);
        // A zero or negative grace period is rejected before anything starts.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(shutdownGracePeriod, TimeSpan.Zero);
        return starter.StartAsync(
            request,
            Capabilities,
            LevelUnsupported,
            (temporary, denial, path, token) =>
                StartAsync(request, owner, temporary, denial, path, token),
            cancellationToken
        );
    }

    private async Task<IStartingProcess> StartAsync(
        SandboxProcessRequest request,
        ResourceOwner owner,
        string temporary,
        DataStoreDenial? denial,
        ProcessPathResult path,
        CancellationToken cancellationToken)
    {
        var full = request.Policy.SandboxLevel == CommandSandboxLevel.DangerFullAccess;
        if (request.IoMode == ProcessIoMode.Terminal && !full)
        {
            throw new NotSupportedException("On Windows a terminal process runs only at Full access.");
        }
        // The container's network policy below always allows traffic, so a scope that forbids the
        // network is refused rather than run with access it did not ask for.
        if (!request.Policy.NetworkAllowed)
        {
            throw new NotSupportedException("Network-disabled scopes are not supported on Windows.");
        }
        var plan = SandboxLaunchPlan.Capture(
            request, temporary, path, Executables, denial);
        var environment = WindowsEnvironment.Build(
            plan.EnvironmentChanges(WindowsEnvironment.TemporaryVariables));
        var line = WindowsCommandLine.Join(plan.Executable, plan.Arguments);
        if (full)
        {
            // At full access the command runs directly, with a pseudo console for a terminal.
            var pseudoConsole = request.IoMode == ProcessIoMode.Terminal
                ? WindowsPseudoConsole.Create(request.InitialSize ?? new TerminalSize(80, 24))
                : null;
            try
            {
                var child = WindowsDirectProcess.Start(
                    line, plan.WorkingDirectory, environment, pseudoConsole);
                return WindowsProcessSession.StartDirect(
                    child, pseudoConsole, plan.Policy, owner, plan.WorkingDirectory, request.OutputRetention);
            }
            catch
            {
                // The pseudo console is disposed here only when the start fails; once a session
                // exists, the session holds it.
                pseudoConsole?.Dispose();
                throw;
            }
        }
        if (environment.TryGetValue("TEMP", out var systemTemp))
        {
            environment["SystemTemp"] = systemTemp;
        }
        // The container does not inherit a default environment, so these variables must already be
        // in the built one. A missing one fails here, before anything is launched.
        if (!environment.ContainsKey("SYSTEMROOT") || !environment.ContainsKey("LOCALAPPDATA"))
        {
            throw new InvalidOperationException(
                "The command's environment has no SYSTEMROOT or LOCALAPPDATA.");
        }
        return await WindowsProcessSession.StartSandboxedAsync(
            Container(line, plan, environment),
            plan.Policy, owner, plan.WorkingDirectory, request.OutputRetention, cancellationToken
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// The request <see cref="StartAsync"/> hands to the container, without starting it.
    ///
    /// The container mounts nothing by default, so every root the process is meant to reach is
    /// granted explicitly: the writable roots that exist for writing; for reading the readable
    /// roots (by default the working directory and the directory the program lives in) that do
    /// not lie under a writable root, the settings home when it lies under a writable root, the
    /// write-denied roots, the install tree and the system folders. Denied are the profile entries
    /// no grant needs and the data stores a grant would otherwise reach.
    /// </summary>
    internal ContainerRequest Container(
        string line,
        SandboxLaunchPlan plan,
        Dictionary<string, string> environment)
    {
        // Writable roots that do not exist are dropped rather than granted.
        var writable = plan.WritableRoots.Where(Exists).ToArray();
        bool UnderWritable(string path) =>
            writable.Any(root => PathContainment.IsWithin(path, root));
        // A readable root that lies under a writable root is skipped, because the write grant
        // already covers it.
        bool Readable(string path) => Exists(path) && !UnderWritable(path);
        // GetDirectoryName returns null for a root path, and the working directory stands in for
        // it then. Distinct drops the repeat when the program lives in the working directory.
        var readable = (plan.ReadableRoots ?? new[] { plan.WorkingDirectory,
            Path.GetDirectoryName(plan.Executable) ?? plan.WorkingDirectory }).
            Where(Readable).Distinct(StringComparer.Ordinal).ToList();
        if (UnderWritable(settingsHome) && Exists(settingsHome))
        {
            readable.Add(settingsHome);
        }
        readable.AddRange(plan.WriteDeniedRoots.Where(Exists));
        if (Exists(installTree))
        {
            readable.Add(installTree);
        }
        // This must run before the system folders join readable. A profile inside a system folder
        // would otherwise count as covered by that grant, and nothing in it would be denied.
        var denied = profile is null
            ? new List<string>()
            : ProfileDenials(profile, PathRules.Current.SystemFolders, [.. writable, .. readable]);
        readable.AddRange(PathRules.Current.SystemFolders.Where(Exists));
        return Request(line, plan.WorkingDirectory, environment, writable, readable,
            [.. DeniedStores(plan, [.. writable, .. readable]), .. denied]);
    }

    /// <summary>
    /// The entries of <paramref name="profile"/> to deny when the profile lies inside one of
    /// <paramref name="systemFolders"/> and no grant already covers the whole profile.
    ///
    /// Entries that lie within a grant, or within <c>AppData\Local\Packages</c>, are kept;
    /// folders that contain such a path are walked one level further; every other entry is denied.
    /// </summary>
    internal static List<string> ProfileDenials(
        string profile,
        IReadOnlyList<string> systemFolders,
        IReadOnlyList<string> grants)
    {
        // The profile is only exposed through the read-only system-folder grant when it lies
        // inside one of those folders; otherwise nothing needs denying.
        if (!systemFolders.Any(folder => PathContainment.IsWithin(profile, folder)))
        {
            return [];
        }
        // A grant that covers the whole profile takes priority over every denial.
        if (grants.Any(grant => PathContainment.IsWithin(profile, grant)))
        {
            return [];
        }
        var kept = grants.Concat(new[] { Path.Join(profile, "AppData", "Local", "Packages") })
            .ToArray();
        var denied = new List<string>();
        Walk(profile);
        return denied;

        void Walk(string folder)
        {
            List<string> entries;
            try
            {
                // Only a missing folder is tolerated; any other enumeration failure propagates out
                // of Container.
                entries = [.. Directory.EnumerateFileSystemEntries(folder)];
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            foreach (var entry in entries)
            {
                if (kept.Any(root => PathContainment.IsWithin(entry, root)))
                {
                    continue;
                }
                // This entry is an ancestor of a kept path, so it is walked instead of denied.
                // With a grant on profile\src\app, "src" is walked, so src\other is denied and
                // "Documents" is denied whole.
                if (kept.Any(root => PathContainment.IsWithin(root, entry)))
                {
                    Walk(entry);
                }
                else
                {
                    denied.Add(entry);
                }
            }
        }
    }

    private List<string> DeniedStores(
        SandboxLaunchPlan plan,
        IReadOnlyList<string> reachable)
    {
        static bool Reaches(string path, IReadOnlyList<string> folders) =>
            folders.Any(folder => PathContainment.IsWithin(path, folder));
        var root = plan.DataStoreRoot;
        // With no data store root, no store is denied, whatever DataStores lists.
        if (root is null)
        {
            return [];
        }
        // The root is denied whole only when it exists and some grant reaches it.
        var denied = !Exists(root) || !Reaches(root, reachable)
            ? new List<string>()
            : [root];
        var owner = ToolPaths.Real(HeadlessControl.Folder(settingsHome));
        // Stores under the root are skipped here; only stores that lie outside it and that a grant
        // reaches are considered.
        foreach (var store in plan.DataStores.Where(
            store => !PathContainment.IsWithin(store, root) && Reaches(store, reachable)))
        {
            if (string.Equals(store, owner, StringComparison.Ordinal))
            {
                // The settings home's own store is denied whole.
                denied.Add(store);
                continue;
            }
            // For every other store, each entry is denied on its own, so its .gitignore, matched
            // case-insensitively, stays visible.
            try
            {
                denied.AddRange(
                    Directory.EnumerateFileSystemEntries(store).Where(
                        entry => !string.Equals(
                            Path.GetFileName(entry), ".gitignore",
                            StringComparison.OrdinalIgnoreCase)));
            }
            catch (DirectoryNotFoundException)
            {
                // The store was removed after it was listed.
            }
        }
        return denied;
    }

    private static ContainerRequest Request(
        string line,
        string workingDirectory,
        Dictionary<string, string> environment,
        IEnumerable<string> writable,
        IEnumerable<string> readable,
        IEnumerable<string>? denied = null
    )
    {
        // The process gets exactly the given environment, unrestricted network, no clipboard and
        // no input injection, and no container timeout.
        var request = new ContainerRequest(line)
        {
            WorkingDirectory = workingDirectory,
            Environment = environment,
            InheritDefaultEnvironment = false,
            Filesystem = new FilesystemPolicy(),
            Network = new NetworkPolicy
            {
                Egress = new NetworkEgressPolicy { Default = NetworkAction.Allow },
                Ingress = new NetworkIngressPolicy { Default = NetworkAction.Allow, HostLoopback = NetworkAction.Allow },
            },
            Ui = new UiPolicy { Disable = false, Clipboard = ClipboardPolicy.None, AllowInputInjection = false },
            Containment = new Containment.ProcessContainer
            {
                Ui = new ProcessContainerUiPolicy
                {
                    Isolation = ProcessContainerUiIsolation.Desktop,
                },
            },
            TimeoutMs = null,
        };
        request.Filesystem.ReadwritePaths.AddRange(writable);
        request.Filesystem.ReadonlyPaths.AddRange(readable);
        request.Filesystem.DeniedPaths.AddRange(denied ?? []);
        return request;
    }

    /// <summary>
    /// A root may be a single file as well as a folder.
    /// </summary>
    private static bool Exists(string path) => Directory.Exists(path) || File.Exists(path);

    /// <summary>
    /// Asks the engine whether it can serve a trivial PowerShell command from a container.
    /// Returns why not, or <see langword="null" /> when it can.
    /// </summary>
    private static string? Probe()
    {
        try
        {
            // GetTempPath ends with a separator; it is trimmed so the path has the same form as
            // the other roots.
            var temporary = Path.TrimEndingDirectorySeparator(Path.GetTempPath());
            var probe = MxcContainer.Probe(Request(
                WindowsCommandLine.Join(WindowsPrerequisites.PowerShell,
                    ["-NoLogo", "-NoProfile", "-NonInteractive", "-Command", "exit"]),
                temporary,
                WindowsEnvironment.Build([]),
                writable: [temporary],
                PathRules.Current.SystemFolders.Where(Exists)));
            // A non-null Tier means the container can serve commands. A null Tier without an error
            // still counts as unavailable.
            return probe.Tier is not null
                ? null
                : probe.Error ?? "The process container cannot serve a command.";
        }
        catch (MxcException exception)
        {
            return exception.Message;
        }
        catch (DllNotFoundException exception)
        {
            // A missing native engine counts as unavailable instead of failing the constructor;
            // other exceptions still propagate.
            return exception.Message;
        }
    }
}
