using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

public sealed record DataStoreDenial(string Root, IReadOnlyList<string> Stores);

public static class ExecutionPolicyWrites
{
    /// <summary>
    /// A path is writable only if some writable root contains it and no deeper denied root does; an
    /// empty writable list allows nothing.
    /// </summary>
    public static bool Allows(IReadOnlyList<string> writable, IReadOnlyList<string> denied, string path)
        => writable.Any(root => PathContainment.IsWithin(path, root)) && DenyingRoot(writable, denied, path) is null;

    /// <summary>
    /// The deepest matching denied root wins, and it blocks only when deeper than every matching
    /// writable root. Writable /a, denied /a/b gives /a/b for /a/b/c; adding writable /a/b/c makes
    /// it null.
    /// </summary>
    public static string? DenyingRoot(IReadOnlyList<string> writable, IReadOnlyList<string> denied, string path)
    {
        string? deniedRoot = denied.Where(root => PathContainment.IsWithin(path, root)).MaxBy(Depth);
        if (deniedRoot is null) { return null; }
        // With no matching writable root the owner depth is -1, so any matching denied root, even
        // depth 0, blocks.
        int ownerDepth = writable.Where(root => PathContainment.IsWithin(path, root)).Select(Depth).DefaultIfEmpty(-1).Max();
        return Depth(deniedRoot) > ownerDepth ? deniedRoot : null;
    }

    public static bool Allows(ExecutionPolicy policy, string path)
        => Allows(policy.WritableRoots, policy.WriteDeniedRoots, path);

    /// <summary>
    /// Depth counts non-empty segments split on either slash, so "/a/b/" and "a\b" both give 2 and
    /// the root "/" gives 0.
    /// </summary>
    private static int Depth(string path)
        => path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Length;
}

/// <summary>Sets the host process's PATH to the login-shell PATH, with the bundled tool directory first. Once <see
/// cref="ApplyAsync"/> has returned, the read result has been applied or its outcome logged. Only the fallback - used
/// when the read is still pending at that bound - applies once the read completes in the background.</summary>
public sealed class HostProcessPath(
    ProcessPathEnvironment environment,
    Serilog.ILogger log,
    Action<string>? setPath = null,
    string? bundledToolDirectory = null,
    Func<string?>? getPath = null)
{
    /// <summary>How long to wait for the login-shell PATH at startup; past this the inherited-PATH fallback applies
    /// and the read continues in the background.</summary>
    public static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(2);

    private readonly Action<string> setPath = setPath ?? (path => Environment.SetEnvironmentVariable("PATH", path));
    private readonly Func<string?> getPath = getPath ?? (() => Environment.GetEnvironmentVariable("PATH"));
    private readonly string? bundled = string.IsNullOrEmpty(bundledToolDirectory)
        ? null : Path.TrimEndingDirectorySeparator(bundledToolDirectory);

    /// <summary>Applies the bundled tool directory, then waits for the PATH read up to the given bound. On
    /// completion the login-shell PATH has been set, or the outcome logged, and the returned task is
    /// completed. When the read is still pending at the bound - it does not fault silently; its failure is
    /// logged when it occurs - the returned task is that read, apply-when-complete continues the seeding in
    /// the background, and the host falls back to the inherited PATH for now.</summary>
    public async Task<Task> ApplyAsync(TimeSpan wait, CancellationToken cancellationToken)
    {
        // The bundled directory goes first before the read starts, so processes launched during
        // the wait still find bundled tools.
        if (bundled is not null) { SetBundledFirst(); }
        Task<ProcessPathResult> discovery = environment.InitializeAsync(cancellationToken);
        if (!discovery.IsCompleted)
        {
            // Only a timeout hands the pending read back; any other failure falls through and is
            // logged by ApplyWhenCompleteAsync, while cancellation propagates.
            try { await discovery.WaitAsync(wait, cancellationToken).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                log.Warning(
                    "The login-shell PATH is not ready after {WaitSeconds} s; processes started now inherit the application's PATH until it arrives",
                    wait.TotalSeconds);
                // The returned task applies the PATH when the read finishes, so the caller can
                // observe or await the background seeding.
                return ApplyWhenCompleteAsync(discovery);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
            // A failed read is logged by ApplyWhenCompleteAsync below.
        }
        await ApplyWhenCompleteAsync(discovery).ConfigureAwait(false);
        return Task.CompletedTask;
    }

    private async Task ApplyWhenCompleteAsync(Task<ProcessPathResult> discovery)
    {
        ProcessPathResult result;
        // A cancelled read is treated as a normal shutdown and is not logged.
        try { result = await discovery.ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        catch (Exception error)
        {
            log.Warning("Could not load login-shell PATH {Cause}; inherited PATH is in use", ExceptionLogText.Cause(error));
            return;
        }
        Apply(result);
    }

    private void Apply(ProcessPathResult result)
    {
        if (result.Source is not ProcessPathSource.LoginShell || string.IsNullOrEmpty(result.Path))
        {
            // The unsupported platform outcome is routine and is not logged here.
            if (result.FailureReason != "unsupported platform")
            {
                log.Warning(
                    "Could not load login-shell PATH ({Reason}); shell {Shell}; inherited PATH is in use",
                    result.FailureReason ?? "PATH is empty", result.Shell ?? "unknown");
            }
            return;
        }
        string? current = getPath();
        var seen = new HashSet<string>(Entries(current), StringComparer.Ordinal);
        // The count is computed before the set and ignores entries already present and the bundled
        // directory, so it reports only genuinely new entries.
        int added = Entries(result.Path).Distinct(StringComparer.Ordinal).Count(entry => !seen.Contains(entry) && entry != bundled);
        // The login-shell PATH replaces the current one, with the bundled directory put back
        // first.
        try { setPath(WithBundledFirst(result.Path)); }
        catch (Exception error) when (error is ArgumentException or System.Security.SecurityException)
        {
            log.Warning(
                "Could not set the process PATH to the login-shell PATH {Cause}; inherited PATH is in use",
                ExceptionLogText.Cause(error));
            return;
        }
        log.Information("Process PATH set to the login-shell PATH; {AddedCount} entries added", added);
    }

    private void SetBundledFirst()
    {
        string? current = getPath();
        string next = WithBundledFirst(current ?? "");
        // The variable is left untouched when the bundled directory is already first with no
        // duplicates.
        if (next == current) { return; }
        try
        {
            setPath(next);
            log.Information("Bundled tool directory {Directory} is first on the process PATH", bundled);
        }
        catch (Exception error) when (error is ArgumentException or System.Security.SecurityException)
        {
            log.Warning(
                "Could not put the bundled tool directory {Directory} on the process PATH {Cause}",
                bundled, ExceptionLogText.Cause(error));
        }
    }

    private string WithBundledFirst(string path)
    {
        if (bundled is null) { return path; }
        char separator = Path.PathSeparator;
        // Earlier copies of the bundled directory are dropped, compared without a trailing
        // separator, so it appears exactly once, at the front.
        return string.Join(separator, new List<string> { bundled }
            .Concat(Entries(path).Where(entry => Path.TrimEndingDirectorySeparator(entry) != bundled)));
    }

    /// <summary>
    /// Empty segments from doubled or trailing separators are dropped.
    /// </summary>
    private static string[] Entries(string? path)
        => (path ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
}
