/*
 * Builds git invocations for a process launcher by combining fixed environment tables, a standard
 * argument prefix and a Read or Change kind into a GitProcessStart. Run methods send their start
 * through StartAndCaptureAsync, which starts the process, captures its result and disposes it.
 * StartReadAsync instead returns the running process. Read runs add ReadOptions and an environment
 * rebuilt on each call from the current process variables and ReadPolicy; change runs use the
 * static tables.
 */
using System.Collections;
using System.Collections.Immutable;

namespace Taldenix.Common.Git;

internal sealed class GitCommands
{
    /// <summary>
    /// This is the base for every environment table below. Static initializers run in declaration
    /// order, so this field must stay above the tables derived from it. GIT_OPTIONAL_LOCKS=0 stops
    /// optional locking, GIT_TERMINAL_PROMPT=0 stops credential prompts, LC_ALL=C keeps output
    /// untranslated, and the home entries come from the account profile. The trailing ! only
    /// silences nullability warnings for the null-valued entries.
    /// </summary>
    private static readonly ImmutableDictionary<string, string> Environment = ImmutableDictionary
        .ToImmutableDictionary(new Dictionary<string, string?>
        {
            ["GIT_DIR"] = null,
            ["GIT_WORK_TREE"] = null,
            ["GIT_COMMON_DIR"] = null,
            ["GIT_INDEX_FILE"] = null,
            ["GIT_OBJECT_DIRECTORY"] = null,
            ["GIT_ALTERNATE_OBJECT_DIRECTORIES"] = null,
            ["GIT_PREFIX"] = null,
            ["GIT_CONFIG_COUNT"] = null,
            ["GIT_CONFIG_PARAMETERS"] = null,
            ["GIT_OPTIONAL_LOCKS"] = "0",
            ["GIT_TERMINAL_PROMPT"] = "0",
            ["LC_ALL"] = "C"
        }!, StringComparer.Ordinal)
        .SetItems(HomeEntries(AccountHome));
    /// <summary>
    /// Read runs also disable replace objects and map the namespace and trace variables to null;
    /// CurrentReadEnvironment extends this table on each call.
    /// </summary>
    private static readonly ImmutableDictionary<string, string> ReadEnvironment = Environment.SetItems(new Dictionary<string, string?>
    {
        ["GIT_NO_REPLACE_OBJECTS"] = "1", ["GIT_NAMESPACE"] = null,
        ["GIT_TRACE"] = null, ["GIT_TRACE_SETUP"] = null, ["GIT_TRACE_PACKET"] = null, ["GIT_TRACE_PERFORMANCE"] = null,
        ["GIT_TRACE_CURL"] = null, ["GIT_CURL_VERBOSE"] = null, ["GIT_TRACE2"] = null, ["GIT_TRACE2_EVENT"] = null,
        ["GIT_TRACE2_PERF"] = null
    }!);
    internal static readonly ImmutableArray<string> ReadOptions = ["--no-replace-objects", "--no-optional-locks"];
    /// <summary>
    /// Both editors are set to ':', the shell no-op, so any step that would open an editor accepts
    /// the prepared text unchanged.
    /// </summary>
    private static readonly ImmutableDictionary<string, string> SequenceEnvironment = Environment.SetItems(new Dictionary<string, string?>
    {
        ["GIT_EDITOR"] = ":", ["GIT_SEQUENCE_EDITOR"] = ":"
    }!);
    /// <summary>
    /// Removing these two keys leaves them with no entry at all, unlike the null-valued ones. A
    /// config count of 1 overrides the base table's null and injects core.editor=false, so any
    /// editor git launches exits with failure instead of waiting for input.
    /// </summary>
    private static readonly ImmutableDictionary<string, string> CommandLineEnvironment = Environment.Remove("GIT_OPTIONAL_LOCKS").Remove("LC_ALL")
        .SetItems(new Dictionary<string, string?>
        {
            ["GIT_EDITOR"] = null, ["GIT_SEQUENCE_EDITOR"] = null,
            ["GIT_CONFIG_COUNT"] = "1",
            ["GIT_CONFIG_KEY_0"] = "core.editor",
            ["GIT_CONFIG_VALUE_0"] = "false"
        }!);
    private readonly IGitProcessLauncher processes;

    public GitCommands(IGitProcessLauncher processes, GitReadPolicy readPolicy = GitReadPolicy.Configured)
    {
        this.processes = processes;
        ReadPolicy = readPolicy;
    }

    internal GitReadPolicy ReadPolicy { get; }
    private static string AccountHome => System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// A drive-rooted path is split into its drive and the rest: C:\Users\a gives HOME=C:\Users\a,
    /// HOMEDRIVE=C: and HOMEPATH=\Users\a. A path such as /home/a gives only HOME, and null or
    /// empty gives no entries.
    /// </summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> HomeEntries(string? home)
    {
        if (string.IsNullOrEmpty(home))
        {
            return [];
        }

        return home is [char drive, ':', '\\' or '/', ..] && char.IsAsciiLetter(drive)
            ? [new("HOME", home), new("HOMEDRIVE", home[..2]), new("HOMEPATH", home[2..])]
            : [new("HOME", home)];
    }

    /// <summary>
    /// This calls StartAndCaptureAsync directly, so the arguments reach git exactly as given,
    /// without the --no-pager and core.fsmonitor prefix that RunCoreAsync adds.
    /// </summary>
    internal Task<GitRunResult> RunCommandLineAsync(string directory, IReadOnlyList<string> arguments, TimeSpan timeout, int outputLimit, CancellationToken cancellationToken)
    {
        GitProcessStart start = new(arguments, directory, CommandLineEnvironment, GitProcessKind.Change);
        return StartAndCaptureAsync(start, new GitRunOptions { Timeout = timeout, OutputLimit = outputLimit }, cancellationToken);
    }

    internal Task<GitRunResult> RunAsync(string directory, IReadOnlyList<string> arguments, CancellationToken cancellationToken = default) =>
        RunCoreAsync(directory, arguments, new RunOptions(Environment, GitProcessKind.Change, new GitRunOptions()), cancellationToken);

    internal Task<GitRunResult> RunReadAsync(string directory, IReadOnlyList<string> arguments, TimeSpan? timeout = null, ReadOnlyMemory<byte> input = default, CancellationToken cancellationToken = default)
    {
        string[] options = [.. ReadOptions, .. arguments];
        return RunCoreAsync(directory, options, new RunOptions(CurrentReadEnvironment(), GitProcessKind.Read, new GitRunOptions { Timeout = timeout, Input = input }), cancellationToken);
    }
    internal Task<GitRunResult> RunSequenceAsync(string directory, IReadOnlyList<string> arguments, CancellationToken cancellationToken = default) =>
        RunCoreAsync(directory, arguments, new RunOptions(SequenceEnvironment, GitProcessKind.Change, new GitRunOptions()), cancellationToken);
    /// <summary>
    /// Uses the same argument order a read run gets, but returns the started process without
    /// capturing or disposing it, so the caller owns the process.
    /// </summary>
    internal Task<IGitProcess> StartReadAsync(string directory, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        List<string> options = ["--no-pager", "-c", "core.fsmonitor=false"];
        foreach (string option in ReadOptions)
        {
            options.Add(option);
        }

        options.AddRange(arguments);
        GitProcessStart start = new(options, directory, CurrentReadEnvironment(), GitProcessKind.Read);
        return processes.StartAsync(start, cancellationToken);
    }

    private sealed record RunOptions(ImmutableDictionary<string, string> Environment, GitProcessKind Kind, GitRunOptions Capture);

    /// <summary>
    /// A supplied timeout must be positive; zero or a negative value throws before any process
    /// starts. Every run routed through here gets --no-pager and core.fsmonitor=false ahead of its
    /// own arguments.
    /// </summary>
    private Task<GitRunResult> RunCoreAsync(string directory, IReadOnlyList<string> arguments, RunOptions options, CancellationToken cancellationToken)
    {
        if (options.Capture.Timeout is { } timeout)
        {
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero, nameof(timeout));
        }

        cancellationToken.ThrowIfCancellationRequested();
        List<string> allArguments = ["--no-pager", "-c", "core.fsmonitor=false"];
        allArguments.AddRange(arguments);
        GitProcessStart start = new(allArguments, directory, options.Environment, options.Kind);
        return StartAndCaptureAsync(start, options.Capture, cancellationToken);
    }

    private async Task<GitRunResult> StartAndCaptureAsync(GitProcessStart start, GitRunOptions capture, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IGitProcess process = await processes.StartAsync(start, cancellationToken).ConfigureAwait(false);
        // await using disposes the process even when capture throws or is cancelled.
        await using (process.ConfigureAwait(false))
        {
            return await GitCapture.CaptureAsync(process, capture, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rebuilt on each call because the process environment can change. Every GIT_TRACE*,
    /// GIT_CONFIG_KEY_* and GIT_CONFIG_VALUE_* variable present now is mapped to null, such as
    /// GIT_CONFIG_KEY_3, which covers numbered names the static table cannot list.
    /// </summary>
    private ImmutableDictionary<string, string> CurrentReadEnvironment()
    {
        ImmutableDictionary<string, string> environment = ReadEnvironment;
        foreach (DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string name
                && (name.StartsWith("GIT_TRACE", StringComparison.Ordinal)
                    || name.StartsWith("GIT_CONFIG_KEY_", StringComparison.Ordinal)
                    || name.StartsWith("GIT_CONFIG_VALUE_", StringComparison.Ordinal)))
            {
                environment = environment.SetItem(name, null!);
            }
        }

        // Only LocalOnly adds GIT_ALLOW_PROTOCOL, set to an empty value; other policies leave the
        // key out.
        return ReadPolicy == GitReadPolicy.LocalOnly
            ? environment.SetItem("GIT_ALLOW_PROTOCOL", "")
            : environment;
    }
}
