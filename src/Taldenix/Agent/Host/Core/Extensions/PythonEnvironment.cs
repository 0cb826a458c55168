using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;

namespace Taldenix.Agent.Host.Core.Extensions;

/// <summary>
/// Filesystem locations for Python extensions' environments and the SDK they import
/// </summary>
/// <remarks>
/// Environments live in the application's data location rather than a workspace: interpreters are not
/// portable across platforms and never belong in version control. Nothing here writes outside those
/// roots.
/// </remarks>
public sealed record PythonEnvironmentOptions(
    string EnvironmentRoot,
    string SdkRoot,
    string BytecodeRoot);

/// <summary>
/// Locates a Python interpreter and materialises one isolated environment per extension.
/// </summary>
/// <remarks>
/// The developer's interpreter setting wins over discovery. An environment is keyed by the extension's
/// identity, version and the digest of its requirements, built with system site packages disabled so
/// host and extension never share a mutable installation, and installed once via a ready marker.
/// Building happens under one lock so two extensions starting together cannot race a directory.
/// </remarks>
public sealed class PythonEnvironments : IDisposable
{
    /// <summary>The oldest Python the SDK supports.</summary>
    public static readonly Version Minimum = new(3, 12);

    /// <summary>
    /// Never reassigned after construction.
    /// </summary>
    private PythonEnvironmentOptions options;
    private CoreSettings settings;
    private IPythonSearch search;

    private const string Requirements = "requirements.txt";
    private const string Ready = ".ready";

    private readonly SemaphoreSlim building = new(1, 1);

    public PythonEnvironments(
        PythonEnvironmentOptions options,
        CoreSettings settings,
        IPythonSearch search)
    {
        this.options = options;
        this.settings = settings;
        this.search = search;
    }

    public PythonEnvironmentOptions Options => options;

    /// <summary>The interpreter to use: the developer's configured one, otherwise the first supported Python found.</summary>
    public async Task<string> FindInterpreterAsync(CancellationToken cancellationToken = default)
    {
        var configured = await settings.ReadPythonPathAsync(cancellationToken).ConfigureAwait(false);
        // A configured interpreter is the only candidate; discovery is not tried when it fails.
        IReadOnlyList<string> candidates = configured is not null
            ? [configured]
            : search.Candidates;

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate) && await IsSupportedAsync(candidate, cancellationToken).ConfigureAwait(false))
            {
                return candidate;
            }
        }
        throw Failure(configured is null
            ? $"No Python {Minimum} or newer was found; set extensions.python-path."
            : $"{configured} is not Python {Minimum} or newer; change extensions.python-path.");
    }

    /// <summary>The directory an extension's environment lives in, derived from inputs that matter.</summary>
    public string EnvironmentFor(PluginManifest manifest, string folder)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var requirements = Path.Combine(folder, Requirements);
        // The first 16 hex characters of the requirements digest are in the key, so changed
        // requirements get a new directory.
        var digest = File.Exists(requirements)
            ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(requirements)))[..16]
            : "none";
        // For example version 1.2.0 with no requirements file gives <root>/<id>/1.2.0-none.
        return Path.Combine(options.EnvironmentRoot, manifest.Id, $"{manifest.Version}-{digest}");
    }

    /// <summary>Creates the environment if it is missing and returns the interpreter inside it.</summary>
    public async Task<string> EnsureAsync(
        PluginManifest manifest,
        string folder,
        CancellationToken cancellationToken = default)
    {
        var environment = EnvironmentFor(manifest, folder);
        var python = Path.Combine(environment, "bin", "python");
        // The first check skips the lock on the common path; it is repeated under the lock because
        // another caller may have finished meanwhile.
        if (File.Exists(Path.Combine(environment, Ready)))
        {
            return python;
        }

        await building.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(Path.Combine(environment, Ready)))
            {
                return python;
            }
            // A directory without the ready marker is a partial build and is rebuilt from scratch.
            if (Directory.Exists(environment))
            {
                Directory.Delete(environment, recursive: true);
            }

            var interpreter = await FindInterpreterAsync(cancellationToken).ConfigureAwait(false);
            var requirements = Path.Combine(folder, Requirements);
            // Pip is only installed into the environment when there are requirements to install
            // with it.
            var installs = File.Exists(requirements);

            // No system site packages: the host's own runtime must never leak into an extension, and an
            // extension can never surprise the host by changing an installation the host resolves
            // imports from.
            await RunAsync(
                    interpreter,
                    installs ? ["-m", "venv", environment] : ["-m", "venv", "--without-pip", environment],
                    "The Python environment could not be created",
                    cancellationToken)
                .ConfigureAwait(false);

            if (installs)
            {
                await RunAsync(
                        python,
                        ["-m", "pip", "install", "--disable-pip-version-check", "--no-input", "-r", requirements],
                        "The extension's requirements could not be installed",
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // The marker is written last, so only a fully built and installed environment is
            // reused.
            await File.WriteAllTextAsync(Path.Combine(environment, Ready), string.Empty, cancellationToken)
                .ConfigureAwait(false);
            return python;
        }
        finally
        {
            building.Release();
        }
    }

    /// <summary>The environment's interpreter and the environment the host passes it.</summary>
    public async Task<ExtensionHostOptions> HostAsync(
        PluginManifest manifest,
        string folder,
        CancellationToken cancellationToken = default)
    {
        var python = await EnsureAsync(manifest, folder, cancellationToken).ConfigureAwait(false);
        // The SDK is found through PYTHONPATH and bytecode is written under BytecodeRoot instead
        // of the SDK or extension folders.
        return new ExtensionHostOptions(python, ["-m", "taldenix_agent"])
        {
            Environment = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["PYTHONPATH"] = options.SdkRoot,
                ["PYTHONPYCACHEPREFIX"] = options.BytecodeRoot
            }
        };
    }

    /// <summary>Removes the environments an extension has for one version.</summary>
    public void Remove(string extensionId, string version)
    {
        var extensionDirectory = Path.Combine(options.EnvironmentRoot, extensionId);
        if (!Directory.Exists(extensionDirectory))
        {
            return;
        }
        // Matches every digest for this version, so all requirement variants go together.
        foreach (var directory in Directory.EnumerateDirectories(extensionDirectory, $"{version}-*"))
        {
            Directory.Delete(directory, recursive: true);
        }

        // Leaves no empty extension directory behind, so the root reads as a list of what exists.
        if (!Directory.EnumerateFileSystemEntries(extensionDirectory).Any())
        {
            Directory.Delete(extensionDirectory);
        }
    }

    public void Dispose() => building.Dispose();

    private static async Task<bool> IsSupportedAsync(string interpreter, CancellationToken cancellationToken)
    {
        var (code, output) = await ExecuteAsync(interpreter, ["--version"], cancellationToken)
            .ConfigureAwait(false);
        var version = code == 0 ? ParseVersion(output) : null;
        return version is not null && version >= Minimum;
    }

    /// <summary>Parses "Python 3.12.7"; pre-releases such as "3.13.0a4" resolve to their numeric prefix.</summary>
    internal static Version? ParseVersion(string output)
    {
        var words = output.Trim().Split(' ');
        // Exactly two words are required; extra text makes the output unparseable.
        if (words is not { Length: 2 } || words[0] != "Python")
        {
            return null;
        }
        var parts = words[1].Split('.');
        // Only major and minor are parsed, so "3.13.0a4" gives 3.13; NumberStyles.None rejects
        // signs and spaces.
        if (parts.Length < 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
        {
            return null;
        }
        return new Version(major, minor);
    }

    private static async Task RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string failure,
        CancellationToken cancellationToken)
    {
        var (code, error) = await ExecuteAsync(executable, arguments, cancellationToken).ConfigureAwait(false);
        if (code != 0)
        {
            throw Failure($"{failure}:\n{error.Trim()}");
        }
    }

    private static async Task<(int Code, string Output)> ExecuteAsync(
        string executable,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start) ?? throw Failure($"{executable} did not start.");
        // Both pipes are read before waiting for exit, so a child filling either pipe cannot
        // deadlock the wait.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree on cancellation so no half-built environment process
            // keeps running.
            process.Kill(true);
            throw;
        }
        var code = process.ExitCode;
        var text = await output.ConfigureAwait(false);
        // Standard output and error are joined, so version text or failure text is found whichever
        // stream it went to.
        return (code, text + await errors.ConfigureAwait(false));
    }

    private static ExtensionLoadFailedException Failure(string message) => new(new LoadFailedParams(
        LoadFailureStage.Environment,
        message,
        Array.Empty<LoadDiagnostic>()));
}
