using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Contributes the platform Bash command executable and operating guidance through the portable shell contract.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos"), System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class PosixBashShell : ICommandShell
{
    private readonly string? platformNote;

    internal const string Executable = "/bin/bash";

    /// <summary>
    /// Initializes the platform Bash command shell with an optional platform operating note.
    /// </summary>
    public PosixBashShell(string? platformNote = null)
    {
        this.platformNote = platformNote;
    }

    /// <inheritdoc />
    public string Name => "Bash";

    /// <inheritdoc />
    public string Instructions => string.IsNullOrEmpty(platformNote)
        ? "The command runs as /bin/bash -c <command>."
        : $"The command runs as /bin/bash -c <command>. {platformNote}";

    /// <inheritdoc />
    public IReadOnlyList<string> CommandLine(string command) => [Executable, "-c", command];
}

/// <summary>
/// Contributes the interactive Bash terminal process to the portable process boundary.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos"), System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class PosixTerminalShell : ITerminalShell
{
    private readonly string defaultShell;
    private readonly Func<string?> shellVariable;

    /// <summary>
    /// Initializes the terminal with a resolved default shell path.
    /// </summary>
    /// <param name="defaultShell">An absolute executable used when <c>SHELL</c> is absent or relative.</param>
    public PosixTerminalShell(string defaultShell)
        : this(defaultShell, () => Environment.GetEnvironmentVariable("SHELL"))
    {
    }

    internal PosixTerminalShell(string defaultShell, Func<string?> shellVariable)
    {
        this.defaultShell = defaultShell;
        this.shellVariable = shellVariable;
    }

    /// <inheritdoc />
    public ProcessStartRequest Start(string workingDirectory, string temporaryDirectory, TerminalSize size)
    {
        string? configured = shellVariable();
        // SHELL is used only when it is non-empty and rooted; a relative value would resolve
        // against the working directory, so the absolute default is used instead.
        string executable = configured is { Length: > 0 } && Path.IsPathRooted(configured)
            ? configured
            : defaultShell;
        return new(
            executable,
            ["-l"],
            workingDirectory,
            Scope: null,
            IoMode: ProcessIoMode.PseudoTerminal,
            Environment: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["TERM"] = "xterm-256color",
                ["COLORTERM"] = "truecolor",
                ["TMPDIR"] = temporaryDirectory,
            },
            InitialSize: size);
    }
}
