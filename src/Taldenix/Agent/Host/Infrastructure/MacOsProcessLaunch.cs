/*
 * Builds the start information for one agent command on macOS, wrapping it in sandbox-exec with a
 * generated Seatbelt profile unless the policy is DangerFullAccess. Create captures a
 * SandboxLaunchPlan, works out which folders to hold and which are readable, may open a
 * pseudo-terminal, and prepares askpass. AddSeatbelt then passes each path as a -D parameter and
 * builds the profile text from Profile, ReadScope and DataStoreScope. That text refers to the
 * paths only by parameter name. The returned instance owns the terminal and askpass launch until
 * Dispose.
 */
using System.Diagnostics;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Sdk;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Taldenix.Agent.Host.Infrastructure;

[SupportedOSPlatform("macos")]
internal sealed class MacOsProcessLaunch : IProcessLaunch
{
    /// <summary>
    /// The provider's probe also checks that this file exists. When sandboxed, it becomes the
    /// launched program, and the real executable follows its options.
    /// </summary>
    internal const string SandboxExecutable = "/usr/bin/sandbox-exec";
    /// <summary>
    /// Ends in a newline because the profile text after it is joined on without a separator.
    /// </summary>
    private const string SystemTemporary = "(allow file-write* (subpath \"/private/tmp\"))\n";
    private const int DarwinUserTempDirName = 65537;
    /// <summary>
    /// One factory serves every launch, but each opened device belongs to the instance that opened
    /// it and is disposed with it.
    /// </summary>
    private static readonly IPseudoTerminalFactory Terminals = new PosixPseudoTerminalFactory();
    private static readonly IExecutableResolver Executables =
        new PosixExecutableResolver(PosixConstants.Current);
    /// <summary>
    /// Added to the readable set at its real path, so a read-restricted command can still reach the
    /// user's keychain files.
    /// </summary>
    private static readonly string UserKeychains = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Keychains");
    /// <summary>
    /// Released together with Terminal in Dispose.
    /// </summary>
    private readonly AskpassLaunch askpass;

    private MacOsProcessLaunch(
        ProcessStartInfo start,
        ExecutionPolicy policy,
        IPseudoTerminalDevice? terminal,
        AskpassLaunch askpass)
    {
        StartInfo = start;
        Policy = policy;
        Terminal = terminal;
        this.askpass = askpass;
    }

    public ProcessStartInfo StartInfo { get; }
    public ExecutionPolicy Policy { get; }
    public IPseudoTerminalDevice? Terminal { get; }

    /// <summary>
    /// Added to the readable set only when the folder exists at launch time.
    /// </summary>
    internal static string ShimDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "shims");

    internal static MacOsProcessLaunch Create(
        SandboxProcessRequest request,
        ResourceOwner owner,
        PosixAskpass askpass,
        string? temporaryDirectory,
        string terminalLauncher,
        ProcessPathResult? pathResult = null,
        DataStoreDenial? denial = null)
    {
        // The plan supplies the executable, arguments, working directory and every root list; the
        // rest of Create only turns them into arguments and profile text.
        var plan = SandboxLaunchPlan.Capture(
            request, temporaryDirectory, pathResult, Executables, denial, ShimDirectory);
        var policy = plan.Policy;
        var roots = plan.WritableRoots;
        // A denied root that lies under a writable root must not have its folders unlinked.
        // Walk upward from its parent folder and hold every folder that lies within a writable root.
        var holds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var denied in plan.WriteDeniedRoots)
        {
            var folder = Path.GetDirectoryName(denied);
            // For denied /w/a/b with writable root /w, the walk visits /w/a, /w and /, and holds
            // each folder IsWithin places under /w, such as /w/a. It stops when GetDirectoryName
            // returns null above the filesystem root.
            while (folder is not null)
            {
                if (roots.Any(root => PathContainment.IsWithin(folder, root)))
                    holds.Add(folder);
                folder = Path.GetDirectoryName(folder);
            }
        }
        // Sorted ordinally so HOLD_i numbering is stable for the same set of folders.
        var holdNames = holds.Order(StringComparer.Ordinal).ToArray();
        // Null means reads are not restricted, and ReadScope then adds nothing. Otherwise the
        // keychain folder, and the shim folder if it exists, are added, and ordinal duplicates are
        // dropped.
        var readable = plan.ReadableRoots is null ? null : plan.ReadableRoots
            .Append(Taldenix.Agent.Host.Core.Agent.Tools.ToolPaths.Real(UserKeychains))
            .Concat(Directory.Exists(ShimDirectory)
                ? [Taldenix.Agent.Host.Core.Agent.Tools.ToolPaths.Real(ShimDirectory)] : [])
            .Distinct(StringComparer.Ordinal).ToArray();
        IPseudoTerminalDevice? terminal = null;
        AskpassLaunch? launchAskpass = null;
        // Until the instance is returned, this method owns the askpass launch and the terminal.
        // The catch disposes whichever was created and then rethrows, including failures from
        // UserTemporary inside AddSeatbelt.
        try
        {
            launchAskpass = askpass.Prepare(request, owner, plan.EffectivePath);
            // All three terminal modes share one device; with no requested size it opens at 80
            // columns by 24 rows.
            if (request.IoMode is ProcessIoMode.PseudoTerminal or ProcessIoMode.Terminal or ProcessIoMode.InteractiveTerminal)
                terminal = Terminals.Open(request.InitialSize ?? new TerminalSize(80, 24));
            var sandboxed = policy.SandboxLevel != CommandSandboxLevel.DangerFullAccess;
            var executable = sandboxed ? SandboxExecutable : plan.Executable;
            // With a terminal, the launcher runs first and receives the device name and the
            // program. The sandboxed argv is then: launcher terminal <device> sandbox-exec
            // <options> <plan executable> <arguments>.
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
            if (sandboxed)
                AddSeatbelt(start, plan, policy, roots, holdNames, readable, terminal);
            // Plan arguments always come last, after sandbox-exec's options and the wrapped
            // executable.
            foreach (var argument in plan.Arguments) start.ArgumentList.Add(argument);
            PosixLaunchEnvironment.ApplyEnvironment(plan, start, launchAskpass);
            return new MacOsProcessLaunch(start, policy, terminal, launchAskpass);
        }
        catch
        {
            launchAskpass?.Dispose();
            terminal?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Paths travel as -D NAME=value definitions and the profile reads them with (param "NAME"), so
    /// no path text is spliced into the profile. Index i of each list becomes NAME_i, matching the
    /// indices Profile, ReadScope and DataStoreScope generate.
    /// </summary>
    private static void AddSeatbelt(ProcessStartInfo start, SandboxLaunchPlan plan,
        ExecutionPolicy policy, IReadOnlyList<string> roots,
        string[] holds, string[]? readable, IPseudoTerminalDevice? terminal)
    {
        // TERMINAL lets the profile grant data writes to the pseudo-terminal device alongside
        // /dev/tty.
        if (terminal is not null)
        {
            start.ArgumentList.Add("-D");
            start.ArgumentList.Add("TERMINAL=" + terminal.Name);
        }
        for (var index = 0; index < roots.Count; index++)
        {
            start.ArgumentList.Add("-D");
            start.ArgumentList.Add($"ROOT_{index}={roots[index]}");
        }
        for (var index = 0; index < holds.Length; index++)
        {
            start.ArgumentList.Add("-D");
            start.ArgumentList.Add($"HOLD_{index}={holds[index]}");
        }
        for (var index = 0; index < plan.WriteDeniedRoots.Count; index++)
        {
            start.ArgumentList.Add("-D");
            start.ArgumentList.Add($"DENY_{index}={plan.WriteDeniedRoots[index]}");
        }
        // PROTECTED and USER_TEMP are only referenced by the workspace-write profile; other levels would
        // define unused parameters.
        if (policy.SandboxLevel == CommandSandboxLevel.WorkspaceWrite)
        {
            start.ArgumentList.Add("-D");
            start.ArgumentList.Add("PROTECTED=" +
                Taldenix.Agent.Host.Core.Agent.Tools.ToolPaths.Real(AgentWriteGuard.WriteProtectedHome));
            start.ArgumentList.Add("-D");
            // UserTemporary throws if confstr yields no folder; Create's catch then releases the
            // terminal and askpass launch.
            start.ArgumentList.Add("USER_TEMP=" + ToolPaths.Real(UserTemporary()));
        }
        for (var index = 0; readable is not null && index < readable.Length; index++)
        {
            start.ArgumentList.Add("-D");
            start.ArgumentList.Add($"READ_{index}={readable[index]}");
        }
        // STORE_HOLDER and each HOLDER_i name a store's parent folder, which DataStoreScope guards
        // against unlinking. If the root has no parent, the store path itself is used.
        var store = plan.DataStoreRoot;
        if (store is not null)
        {
            start.ArgumentList.Add("-D");
            start.ArgumentList.Add("DATA_STORE=" + store);
            start.ArgumentList.Add("-D");
            start.ArgumentList.Add("STORE_HOLDER=" + (Path.GetDirectoryName(store) ?? store));
            for (var index = 0; index < plan.DataStores.Count; index++)
            {
                start.ArgumentList.Add("-D");
                start.ArgumentList.Add($"STORE_{index}={plan.DataStores[index]}");
                start.ArgumentList.Add("-D");
                start.ArgumentList.Add($"HOLDER_{index}=" + Path.GetDirectoryName(plan.DataStores[index]));
            }
        }
        // -p takes the profile inline, and its pieces are concatenated in this order with
        // DataStoreScope last. For WorkspaceWrite, Profile sorts ROOT and DENY rules by path depth
        // and then ordinally, so a deny nested under a root follows that root's allow. Next come
        // the PROTECTED deny, then the roots from index grantedCount onward allowed again (with 3
        // roots and 2 granted, only ROOT_2 overrides PROTECTED), then the HOLD_i unlink denies.
        start.ArgumentList.Add("-p");
        start.ArgumentList.Add(Profile(policy, roots, plan.GrantedRoots.Count, holds.Length) +
            ReadScope(readable?.Length, roots.Count) +
            (terminal is null ? string.Empty : "\n(allow file-write-data (literal (param \"TERMINAL\")) (literal \"/dev/tty\"))") +
            DataStoreScope(plan));
        // sandbox-exec runs the command named after its options, so the plan's executable must be
        // added here, before the plan arguments.
        start.ArgumentList.Add(plan.Executable);
    }

    /// <summary>
    /// Forwards the started process id to the askpass launch.
    /// </summary>
    public void Started(int processId) => askpass.Started(processId);

    public void Dispose()
    {
        askpass.Dispose();
        Terminal?.Dispose();
    }

    /// <summary>
    /// With readCount 2 and rootCount 1, the result denies reading file contents under /Users and
    /// /Volumes, directly or through /System/Volumes/Data. It then re-allows READ_0, READ_1 and
    /// ROOT_0, relying on later matching rules taking precedence.
    /// </summary>
    private static string ReadScope(int? readCount, int rootCount)
    {
        if (readCount is null) return string.Empty;
        var protectedUsers = "\n(deny file-read-data (subpath \"/Users\") (subpath \"/Volumes\") " +
            "(subpath \"/System/Volumes/Data/Users\") (subpath \"/System/Volumes/Data/Volumes\"))";
        var explicitReads = string.Concat(Enumerable.Range(0, readCount.Value)
            .Select(index => $"\n(allow file-read-data (subpath (param \"READ_{index}\")))"));
        var grantedRoots = string.Concat(Enumerable.Range(0, rootCount)
            .Select(index => $"\n(allow file-read-data (subpath (param \"ROOT_{index}\")))"));
        return protectedUsers + explicitReads + grantedRoots;
    }

    /// <summary>
    /// Denies reads and writes under any path containing /.agent-ds/data-store/, under DATA_STORE,
    /// and strictly inside each STORE_i, since require-not literal leaves the folder itself
    /// reachable. It also forbids writing the data-store entry itself, re-allows reading its
    /// .gitignore, and forbids unlinking every store's parent folder.
    /// </summary>
    private static string DataStoreScope(SandboxLaunchPlan plan)
    {
        // Without a data store root, no store rules are emitted, whatever DataStores holds.
        if (plan.DataStoreRoot is null) return string.Empty;
        var stores = string.Concat(Enumerable.Range(0, plan.DataStores.Count).Select(index =>
            $" (require-all (subpath (param \"STORE_{index}\")) (require-not (literal (param \"STORE_{index}\"))))"));
        return "\n(deny file-read* file-write* " +
            "(regex #\"/\\.agent-ds/data-store/\") " +
            $"(subpath (param \"DATA_STORE\")){stores}" +
            ")\n(deny file-write* (regex #\"/\\.agent-ds/data-store$\"))" +
            "\n(allow file-read* (regex #\"/\\.agent-ds/data-store/\\.gitignore$\"))" +
            "\n(deny file-write-unlink (literal (param \"STORE_HOLDER\")))" +
            string.Concat(Enumerable.Range(0, plan.DataStores.Count).Select(index =>
                $"\n(deny file-write-unlink (literal (param \"HOLDER_{index}\")))"));
    }

    // The per-user temporary folder ($TMPDIR).
    private static string UserTemporary()
    {
        var buffer = new byte[1024];
        // confstr returns the size needed including the terminating NUL. Zero means failure, and a
        // value above the buffer size means truncation. For a 20-byte path it returns 21, and the
        // decode keeps 20 bytes.
        var length = Confstr(DarwinUserTempDirName, buffer, (nuint)buffer.Length);
        if (length == 0 || length > (nuint)buffer.Length)
            throw new InvalidOperationException(
                "confstr(_CS_DARWIN_USER_TEMP_DIR) returned no folder.");
        return Encoding.UTF8.GetString(buffer, 0, (int)length - 1);
    }

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "confstr")]
    private static extern nuint Confstr(int name, [Out] byte[] buffer, nuint length);

    /// <summary>
    /// Unknown levels throw; DangerFullAccess never reaches here because AddSeatbelt only runs for
    /// sandboxed launches.
    /// </summary>
    private static string Profile(ExecutionPolicy policy, IReadOnlyList<string> roots, int grantedCount, int holdCount) =>
        policy.SandboxLevel switch
        {
            CommandSandboxLevel.ReadOnly =>
                "(version 1)\n" +
                "(allow default)\n" +
                "(deny file-write*)\n" +
                "(allow file-write-data (literal \"/dev/null\"))\n" +
                SystemTemporary +
                string.Join('\n', Enumerable.Range(0, roots.Count)
                    .Select(index => $"(allow file-write* (subpath (param \"ROOT_{index}\")))")) +
                (policy.NetworkAllowed ? string.Empty : "\n(deny network*)"),
            // The system temporary folder (`/private/tmp`) and the per-user temporary folder
            // (`$TMPDIR`) are both granted so a command may use scratch space. The per-user folder
            // is granted at its real path.
            CommandSandboxLevel.WorkspaceWrite =>
                "(version 1)\n" +
                "(allow default)\n" +
                "(deny file-write*)\n" +
                "(allow file-write-data (literal \"/dev/null\"))\n" +
                SystemTemporary +
                "(allow file-write* (subpath (param \"USER_TEMP\")))\n" +
                string.Join('\n', roots
                    .Select((path, index) => (path, name: $"ROOT_{index}", grant: true))
                    .Concat(policy.WriteDeniedRoots
                        .Select((path, index) => (path, name: $"DENY_{index}", grant: false)))
                    .OrderBy(root => root.path.Split('/', StringSplitOptions.RemoveEmptyEntries).Length)
                    .ThenBy(root => root.path, StringComparer.Ordinal)
                    .Select(root => $"({(root.grant ? "allow" : "deny")} file-write* (subpath (param \"{root.name}\")))")) +
                "\n(deny file-write* (subpath (param \"PROTECTED\")))" +
                string.Concat(Enumerable.Range(grantedCount, roots.Count - grantedCount)
                    .Select(index => $"\n(allow file-write* (subpath (param \"ROOT_{index}\")))")) +
                string.Concat(Enumerable.Range(0, holdCount)
                    .Select(index => $"\n(deny file-write-unlink (literal (param \"HOLD_{index}\")))")) +
                (policy.NetworkAllowed ? string.Empty : "\n(deny network*)"),
            _ => throw new ArgumentOutOfRangeException(nameof(policy)),
        };
}
