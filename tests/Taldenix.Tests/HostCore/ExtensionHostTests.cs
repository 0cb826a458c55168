/*
 * Starts the extension-host program as a child dotnet process and talks to it with JSON-RPC over
 * its redirected stdin and stdout, with HostSide playing the application's half of the handshake.
 * One test compiles a source extension and watches its OnLoad write a probe file, then shuts the
 * host down cleanly. Another checks the compile-failure report, exit code 2 for bad arguments, and
 * the ordinally sorted list of supplied libraries. The last two find the built desktop output to
 * locate the host through its layout, and load a Python extension through the full runtime
 * composition, calling its command and its tool.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using StreamJsonRpc;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Extensions;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Plugins;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class ExtensionHostTests
{
    /// <summary>
    /// The extension writes "loaded " plus its id to the file named by PROBE_OUT, so the test can
    /// see that OnLoad ran inside the child. The id comes from the identity HostSide returns at
    /// initialize, "hello.ext".
    /// </summary>
    private const string Hello = """
        using Taldenix.Agent.Extensions;

        public sealed class Hello : AgentExtension
        {
            public override ValueTask OnLoad(CancellationToken cancellationToken)
            {
                File.WriteAllText(Environment.GetEnvironmentVariable("PROBE_OUT")!, "loaded " + Context.Extension.Id);
                return ValueTask.CompletedTask;
            }
        }
        """;

    [Fact]
    public async Task HostCompilesAnExtensionFromSourceAndRunsItOverStdio()
    {
        string folder = Directory.CreateTempSubdirectory("taldenix-ext-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "src"));
            File.WriteAllText(Path.Combine(folder, "src", "Hello.cs"), Hello);
            string probe = Path.Combine(folder, "probe.txt");
            using Process host = Start(folder, "src", "Hello");
            // The variable is set after Start has built the StartInfo but before the process
            // starts, because a child's environment is fixed at launch.
            host.StartInfo.Environment["PROBE_OUT"] = probe;
            host.Start();
            // Drains stderr in the background without awaiting it, so the child cannot block on a
            // full error pipe.
            _ = host.StandardError.ReadToEndAsync();

            HostSide side = new();
            using JsonRpc connection = ExtensionConnection.Create(host.StandardInput.BaseStream, host.StandardOutput.BaseStream);
            // The target is added before StartListening so that the host's initialize and
            // initialized calls find their handlers.
            ExtensionConnection.AddTarget(connection, side);
            connection.StartListening();
            // The 120-second limit leaves time for the host to compile the extension's source.
            await side.Initialized.Task.WaitAsync(TimeSpan.FromSeconds(120));
            Assert.Equal("loaded hello.ext", File.ReadAllText(probe));

            // shutdown is a request whose reply is awaited, and exit is a one-way notification.
            // After both, the host is expected to exit with ExtensionRuntime.ExitedCode.
            await connection.InvokeWithParameterObjectAsync<EmptyResult>("shutdown", new { });
            await connection.NotifyAsync("exit");
            await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(ExtensionRuntime.ExitedCode, host.ExitCode);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task HostReportsABuildFailureAndRefusesBadArgumentsAndListsItsLibraries()
    {
        string folder = Directory.CreateTempSubdirectory("taldenix-ext-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "src"));
            // The source has a syntax error on its first line, so compilation fails.
            File.WriteAllText(Path.Combine(folder, "src", "Broken.cs"), "public sealed class Broken { int x = ; }");
            using Process broken = Start(folder, "src", "Broken");
            broken.Start();
            _ = broken.StandardError.ReadToEndAsync();
            HostSide side = new();
            using JsonRpc connection = ExtensionConnection.Create(broken.StandardInput.BaseStream, broken.StandardOutput.BaseStream);
            ExtensionConnection.AddTarget(connection, side);
            connection.StartListening();
            // The failure arrives as a loadFailed notification, after which the process exits with
            // code 1.
            LoadFailedParams failed = await side.Failed.Task.WaitAsync(TimeSpan.FromSeconds(120));
            await broken.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(1, broken.ExitCode);
            Assert.Equal(LoadFailureStage.Compile, failed.Stage);
            LoadDiagnostic error = Assert.Single(failed.Diagnostics, d => d.Severity == LoadDiagnosticSeverity.Error);
            // The error's path is given relative to the extension folder with a forward slash, and
            // its line is 1.
            Assert.Equal(("src/Broken.cs", 1), (error.Path, error.Line));

            // Both a sources folder of ".." and a missing type argument make the host exit with
            // code 2. ExitOf starts, awaits and disposes each process.
            Assert.Equal(2, await ExitOf(Start(folder, "..", "Broken")));
            Assert.Equal(2, await ExitOf(Start(folder, "src")));

            using Process listing = Start("--supplied-libraries");
            listing.Start();
            string[] names = (await listing.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            await listing.WaitForExitAsync();
            Assert.Equal(0, listing.ExitCode);
            Assert.Contains("System.Runtime", names);
            Assert.Contains("Taldenix", names);
            // The names are compared with their ordinal sort, so the host must print them already
            // in ordinal order.
            Assert.Equal(names.Order(StringComparer.Ordinal), names);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The desktop's output holds the extension host where its layout names it, as ExtensionHostOptions starts it.</summary>
    [Fact]
    public async Task TheDesktopsExtensionHostIsWhereItsLayoutNamesIt()
    {
        // Walks up from the test's output folder to the folder holding Taldenix.sln, then searches
        // the desktop's build output under it.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Taldenix.sln"))) root = Path.GetDirectoryName(root)!;
        // Single requires exactly one built desktop DLL under bin across all configurations;
        // finding two throws.
        string desktop = Path.GetDirectoryName(Directory.GetFiles(Path.Combine(root, "build", "Taldenix.Agent.Host.Desktop", "bin"),
            "Taldenix.Agent.Host.Desktop.dll", SearchOption.AllDirectories).Single())!;
        var layout = new FlatAppLayout(desktop, "taldenix.png", string.Empty);
        // Starts the host executable the layout names and reads the libraries it reports
        // supplying.
        var supplied = await new ExtensionHostLibraries(new ExtensionHostOptions(layout.ExtensionHostExecutable, [])).ReadAsync();
        Assert.Contains("Taldenix", supplied);
    }

    /// <summary>
    /// The manifest's entry points at sources "src" and type hello.extension.Hello, which matches
    /// src/hello/extension.py written below. It declares the greet command and the py_shout tool
    /// under the same ids that on_load registers.
    /// </summary>
    private const string PythonManifest = """
        {"manifestVersion": 2, "kind": "extension", "id": "hello.python", "name": "Hello", "version": "1.0.0.0", "description": "Says hello.",
         "apiVersion": "1.0", "runtime": "python", "entry": {"sources": "src", "type": "hello.extension.Hello"},
         "commands": [{"id": "greet", "displayName": "Greet", "description": "Greets a name."}],
         "tools": [{"id": "py_shout", "description": "Shouts the text.", "effect": "read-only",
                    "inputSchema": {"type": "object", "properties": {"text": {"type": "string"}}, "required": ["text"]}}],
         "parameters": {"text": "The text to shout."}}
        """;

    private const string PythonHello = """
        from taldenix_agent import AgentExtension, AgentToolResult, CommandResult

        class Greet:
            def execute(self, request):
                return CommandResult(True, f"Hello, {request.arguments['name']}, from {request.target.plugin_id}")

        class Shout:
            def execute(self, input, context):
                return AgentToolResult.ok(input["text"].upper())

        class Hello(AgentExtension):
            def on_load(self):
                self.context.commands.register("greet", Greet())
                self.context.tools.register("py_shout", Shout())
        """;

    /// <summary>
    /// A Python extension loaded as the program loads one (its own environment, made by PythonEnvironments with the
    /// configured interpreter, runs taldenix_agent from the desktop's python/ folder): its command and its tool, as
    /// an agent run finds it, are answered by the extension.
    /// </summary>
    [Fact]
    public async Task APythonExtensionsCommandAndToolAreAnswered()
    {
        // The platform prepares the process before the runtime composition is built.
        new LinuxDesktopPlatform(AppContext.BaseDirectory).PrepareProcess();
        string home = Directory.CreateTempSubdirectory("python-ext-").FullName, folder = Path.Combine(home, "extensions", "hello");
        Directory.CreateDirectory(Path.Combine(folder, "src", "hello"));
        File.WriteAllText(Path.Combine(folder, "plugin.json"), PythonManifest);
        File.WriteAllText(Path.Combine(folder, "src", "hello", "extension.py"), PythonHello);
        // The provider is rooted at home, whose extensions/hello folder holds the plugin, and
        // loads plugins from the folder next to the test binaries.
        await using var provider = RuntimeComposition.Build(home, Path.Combine(AppContext.BaseDirectory, "plugins"));
        var settings = provider.GetRequiredService<CoreSettings>();
        var values = await settings.GetAsync();
        // The interpreter path is saved in settings before the plugin is inspected and activated.
        values.Set("extensions.python-path", await PythonAsync());
        await settings.SaveAsync(values);
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        await provider.GetRequiredService<PluginJournal>().InitializeAsync();
        // The candidate key repeats the manifest's id and version and points at the plugin's
        // folder.
        var prepared = await factory.InspectCandidateAsync(new CandidateKey("hello.python", "1.0.0.0", folder));
        await using var activation = await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None);
        // The 120-second limit leaves time for the extension's environment to be created.
        await activation.InitializeAsync(false, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(120));

        var publication = provider.GetRequiredService<PluginPublicationState>();
        // The Python command answers with the name argument and the id of the plugin it was
        // invoked on.
        var greeted = await PluginCommands.InvokePublishedAsync(publication,
            new CommandInvocation(new ContributionKey("hello.python", "greet"), null, null, JsonElement.Parse("""{"name":"Ada"}""")));
        Assert.Equal((true, "Hello, Ada, from hello.python"), (greeted.Succeeded, greeted.Message));
        // Captures a tool snapshot of the current publication and finds py_shout in it. Acquire
        // returns a lease that is disposed when the test ends.
        var tool = PluginToolRunSnapshot.Capture(publication.Current, Guid.NewGuid(), null, null, PermissionMode.Default, null!, []).Find("py_shout")!;
        using var lease = tool.Acquire()!;
        var policy = new ExecutionPolicy(PermissionMode.Default, CommandSandboxLevel.ReadOnly, false, []);
        // The handler runs the Python Shout tool, which upper-cases "hi" into a single text
        // content.
        var result = await lease.Handler.ExecuteAsync(JsonElement.Parse("""{"text":"hi"}"""), tool.BindContext(
            new AgentToolExecutionContext(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call-1", Guid.NewGuid(), null, null!, policy, null!, null!) { OperationPolicy = null! }), CancellationToken.None);
        Assert.Equal("HI", Assert.IsType<ToolTextContent>(Assert.Single(result.Content)).Text);
    }

    /// <summary>A Python the host accepts (Linux offers no interpreter search, so the setting names one): pyenv's or the system's.</summary>
    private static async Task<string> PythonAsync()
    {
        // Candidates are every pyenv version directory in sorted string order (so 3.10.x comes
        // before 3.9.x), then /usr/local/bin/python3, then /usr/bin/python3. Only paths whose file
        // exists are kept.
        string pyenv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pyenv", "versions");
        foreach (string python in (Directory.Exists(pyenv) ? Directory.GetDirectories(pyenv).Order().Select(version => Path.Combine(version, "bin", "python3")) : [])
            .Append("/usr/local/bin/python3").Append("/usr/bin/python3").Where(File.Exists))
        {
            using Process check = Process.Start(new ProcessStartInfo(python, "--version") { RedirectStandardOutput = true })!;
            // Runs each candidate with --version and returns the first whose parsed version is at
            // least PythonEnvironments.Minimum.
            if (PythonEnvironments.ParseVersion(await check.StandardOutput.ReadToEndAsync()) >= PythonEnvironments.Minimum) return python;
        }
        throw new InvalidOperationException($"No Python {PythonEnvironments.Minimum} or newer on this machine.");
    }

    /// <summary>
    /// ExitOf owns the process it is given: it starts it, waits for it to exit and disposes it.
    /// </summary>
    private static async Task<int> ExitOf(Process process)
    {
        using (process)
        {
            process.Start();
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Builds an unstarted process that runs the built host DLL through dotnet with all three
    /// streams redirected. It is left unstarted so callers can add environment variables first.
    /// UseShellExecute must be false for redirection to work.
    /// </summary>
    private static Process Start(params string[] arguments)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Taldenix.sln"))) root = Path.GetDirectoryName(root)!;
        string bin = Path.Combine(root, "build", "Taldenix.Agent.Host.ExtensionHost", "bin");
        string program = Directory.GetFiles(bin, "Taldenix.Agent.Host.ExtensionHost.dll", SearchOption.AllDirectories).Single();
        ProcessStartInfo start = new("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument as its own item, so arguments such as ".." need no
        // quoting.
        start.ArgumentList.Add(program);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return new Process { StartInfo = start };
    }

    /// <summary>Answers the handshake the way the application does.</summary>
    private sealed class HostSide
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's awaiting code from running inline on the
        /// JSON-RPC thread that completes the source.
        /// </summary>
        public TaskCompletionSource Initialized { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<LoadFailedParams> Failed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Replies with a fixed identity, hello.ext, and empty process and sandbox capabilities.
        /// </summary>
        [JsonRpcMethod("initialize")]
        public InitializeResult Initialize(InitializeParams request) => new(
            ExtensionApiVersion.Current,
            new ExtensionIdentity("hello.ext", "1.0.0"),
            new ProcessCapabilities(new HashSet<ProcessIoMode>(), false, false, false,
                new SandboxCapabilities("none", false, new HashSet<CommandSandboxLevel>(), false)),
            new PluginSettingsDefinition("hello.ext", "Hello", []),
            null!);

        [JsonRpcMethod("initialized")]
        public void OnInitialized() => Initialized.TrySetResult();

        /// <summary>
        /// Single-object deserialization binds LoadFailedParams from the whole params object.
        /// TrySetResult ignores any repeat report.
        /// </summary>
        [JsonRpcMethod("loadFailed", UseSingleObjectParameterDeserialization = true)]
        public void OnLoadFailed(LoadFailedParams failed) => Failed.TrySetResult(failed);
    }
}
