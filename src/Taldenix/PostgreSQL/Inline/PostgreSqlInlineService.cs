/*
 * Defines the public status types for an inline PostgreSQL server and the platform abstraction
 * that launches, identifies and stops its processes. InlineComposition picks an implementation by
 * operating system. The macOS one admits only arm64 and launches children with a fixed environment
 * built by UnixLaunch from TMPDIR, and the unsupported one throws the same UnsupportedPlatform
 * error from every member. StoreCopy duplicates a store tree without its root lock file and
 * refuses links and special files. StoreIdentityReader opens an existing store and returns its
 * identity, returns null when nothing exists, and throws when the metadata disagrees.
 */
using System.Data.Common;
using System.Runtime.InteropServices;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Npgsql;

namespace Taldenix.PostgreSQL.Inline;

/// <summary>Observed state of the inline PostgreSQL server and the connection string for an ordinary <see cref="NpgsqlConnection"/>.</summary>
public sealed record PostgreSqlStatus(
    PostgreSqlState State,
    Guid? ServerId,
    string? ConnectionString,
    PostgreSqlError? Error);

/// <summary>
/// Preparing shares the value 0 with Starting, so the two compare equal and either name parses to
/// the same state.
/// </summary>
public enum PostgreSqlState
{
    Starting = 0,
    Ready = 1,
    Failed = 2,
    Stopped = 3,
    // The client's name for the same state.
    Preparing = Starting
}

/// <summary>
/// The aliases share values: ServiceUnavailable equals Unavailable (5) and Internal equals
/// StartFailed (1), so a received Internal cannot be told apart from StartFailed.
/// </summary>
public enum PostgreSqlErrorKind
{
    UnsupportedPlatform = 0,
    StartFailed = 1,
    UpgradeFailed = 2,
    ServerRestarting = 3,
    RestartLimitReached = 4,
    Unavailable = 5,
    // The client's names for the same kinds.
    ServiceUnavailable = Unavailable,
    Internal = StartFailed
}

/// <summary>
/// UnixLaunch.SignalAsync passes these values straight to kill as signal numbers; 2 and 3 are
/// SIGINT and SIGQUIT, which the postmaster handles as fast and immediate shutdown.
/// </summary>
internal enum PostmasterSignal
{
    FastShutdown = 2,
    ImmediateShutdown = 3
}

internal interface IInlinePlatform
{
    IServicePlatform Services { get; }
    ServiceFileSystem Files { get; }
    void EnsureSupported();
    string ScratchDirectory { get; }
    System.Diagnostics.Process StartProcess(string executable, IReadOnlyList<string> arguments, string workingDirectory);
    ProcessIdentity ReadIdentity(System.Diagnostics.Process process);
    System.Diagnostics.Process OpenMatchingProcess(ProcessIdentity identity);
    Task StopPostmasterAsync(PostmasterIdentity identity, CancellationToken token);
    Task TerminateChildAsync(System.Diagnostics.Process process, CancellationToken token);
}

/// <summary>Copies the quiescent store file by file, leaving out its lock file.</summary>
internal static class StoreCopy
{
    /// <summary>
    /// The copy always lands in a "store" subfolder of destinationFolder, whatever the source
    /// folder is called.
    /// </summary>
    internal static void Copy(
        IInlinePlatform platform,
        string sourceStore,
        string destinationFolder,
        CancellationToken cancellationToken)
    {
        platform.Files.CreateDirectory(destinationFolder);
        CopyTree(platform.Files, sourceStore, Path.Combine(destinationFolder, "store"), top: true, cancellationToken);
    }

    private static void CopyTree(
        ServiceFileSystem files,
        string source,
        string destination,
        bool top,
        CancellationToken cancellationToken)
    {
        files.CreateDirectory(destination);
        foreach (var entry in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The lock file is skipped only at the root, because top is false on every recursive
            // call; a nested file of the same name is copied.
            if (top && entry.Name == "store.lock")
                continue;

            var target = Path.Combine(destination, entry.Name);
            // This check comes before the directory test, so a symbolic link to a directory is
            // rejected rather than followed.
            if (entry.LinkTarget is not null)
                throw new IOException($"The source holds a link, {entry.FullName}.");

            if (entry is DirectoryInfo directory)
                CopyTree(files, directory.FullName, target, top: false, cancellationToken);
            else if ((entry.Attributes & (FileAttributes.Device | FileAttributes.ReparsePoint)) == 0)
                File.Copy(entry.FullName, target);
            else
                throw new IOException($"The source holds a special file, {entry.FullName}.");
        }
    }
}

/// <summary>Reads the identity of an existing store and rejects a store whose metadata is inconsistent.</summary>
internal static class StoreIdentityReader
{
    private const string Mismatch =
        "The PostgreSQL store identity is missing, corrupt or inconsistent; the existing cluster was not opened or replaced.";

    /// <summary>
    /// Returns null when no store exists or it holds no cluster data, returns the store id when the
    /// metadata is consistent, and throws ServiceProtocolException otherwise.
    /// </summary>
    internal static Guid? Read(string storePath)
    {
        using var store = ClusterStore.OpenExisting(InlineComposition.Create().Files, storePath);
        if (store is null)
            return null;

        CurrentCluster? current;
        ClusterOperation? operation;
        try
        {
            current = store.ReadCurrent();
            operation = store.ReadOperation();
        }
        catch (InvalidDataException x)
        {
            // Unreadable metadata surfaces as the same Internal mismatch error, with the parse
            // failure kept as the inner exception.
            throw new ServiceProtocolException(ServiceErrorCode.Internal, Mismatch, x);
        }

        // When both records exist they must name the same store; for example, a current id of
        // Guid.Empty with an operation id X fails here.
        if (current is not null && operation is not null && current.StoreId != operation.StoreId)
            throw new ServiceProtocolException(ServiceErrorCode.Internal, Mismatch);

        // The current cluster's id wins over the pending operation's, and Guid.Empty never counts
        // as an id; an operation id is used only when current is null or both ids are equal.
        if (current?.StoreId is { } currentId && currentId != Guid.Empty)
            return currentId;
        if (operation?.StoreId is { } operationId && operationId != Guid.Empty)
            return operationId;

        // Reaching this point with either record present, or with cluster directories but no
        // records, means the store exists without a usable id, so it is refused rather than
        // treated as empty.
        if (current is not null || operation is not null || store.HasClusterDirectories())
            throw new ServiceProtocolException(ServiceErrorCode.Internal, Mismatch);
        return null;
    }
}

/// <summary>Rejects every operation on a platform that is not supported.</summary>
internal sealed class UnsupportedInlinePlatform : IInlinePlatform
{
    internal static PostgreSqlInlineException Unsupported() =>
        new(new PostgreSqlError(
            PostgreSqlErrorKind.UnsupportedPlatform,
            $"Inline PostgreSQL does not support {System.Runtime.InteropServices.RuntimeInformation.OSDescription}/{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}. Supported platforms are macOS arm64, Windows x64 and Linux x64 with glibc."));

    /// <summary>
    /// Property getters throw too, so any caller that touches this platform fails with
    /// UnsupportedPlatform.
    /// </summary>
    public IServicePlatform Services =>
        throw Unsupported();
    public ServiceFileSystem Files =>
        throw Unsupported();

    public void EnsureSupported() =>
        throw Unsupported();

    public string ScratchDirectory =>
        throw Unsupported();

    public System.Diagnostics.Process StartProcess(string executable, IReadOnlyList<string> arguments, string workingDirectory) =>
        throw Unsupported();

    public ProcessIdentity ReadIdentity(System.Diagnostics.Process process) =>
        throw Unsupported();

    public System.Diagnostics.Process OpenMatchingProcess(ProcessIdentity identity) =>
        throw Unsupported();

    public Task StopPostmasterAsync(PostmasterIdentity identity, CancellationToken token) =>
        throw Unsupported();

    public Task TerminateChildAsync(System.Diagnostics.Process process, CancellationToken token) =>
        throw Unsupported();
}

/// <summary>Admits only arm64 and launches from the service's scratch directory.</summary>
internal sealed class MacInlinePlatform : IInlinePlatform
{
    public IServicePlatform Services { get; } = new Taldenix.LocalServices.Platform.MacOS.ServicePlatform();
    public ServiceFileSystem Files { get; } = new Taldenix.LocalServices.Platform.MacOS.MacServiceFileSystem();

    public void EnsureSupported()
    {
        // Only the process architecture is checked here, so an x64 process running on Apple
        // silicon is rejected.
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != System.Runtime.InteropServices.Architecture.Arm64)
            throw UnsupportedInlinePlatform.Unsupported();
    }

    public string ScratchDirectory =>
        UnixLaunch.ScratchDirectory();

    public System.Diagnostics.Process StartProcess(string executable, IReadOnlyList<string> arguments, string workingDirectory)
    {
        // The scratch directory is read again on each launch, so a missing or relative TMPDIR
        // makes every start throw.
        return InlineProcesses.Start(executable, arguments, workingDirectory, UnixLaunch.LaunchEnvironment(ScratchDirectory));
    }

    public ProcessIdentity ReadIdentity(System.Diagnostics.Process process) =>
        InlineProcesses.Identity(process);

    public System.Diagnostics.Process OpenMatchingProcess(ProcessIdentity identity) =>
        InlineProcesses.OpenMatching(identity);

    public Task StopPostmasterAsync(PostmasterIdentity identity, CancellationToken token) =>
        InlineProcesses.StopPostmasterAsync(identity, UnixLaunch.SignalAsync, token);

    public Task TerminateChildAsync(System.Diagnostics.Process process, CancellationToken token) =>
        InlineProcesses.TerminateChildAsync(process, token);
}

internal static class InlineComposition
{
    /// <summary>
    /// Picks the platform of the running system: Linux, Windows, or macOS elsewhere.
    /// </summary>
    internal static IInlinePlatform Create() =>
        OperatingSystem.IsLinux() ? new LinuxInlinePlatform() : OperatingSystem.IsWindows() ? new WindowsInlinePlatform() : new MacInlinePlatform();
}

internal enum ClusterOperationKind
{
    Initialize,
    Upgrade
}

internal static partial class UnixLaunch
{
    internal static string ScratchDirectory()
    {
        var configured = Environment.GetEnvironmentVariable("TMPDIR");
        // A relative or empty TMPDIR is refused, so child processes never see a relative scratch
        // path.
        if (string.IsNullOrEmpty(configured) || !Path.IsPathFullyQualified(configured))
            throw new InvalidOperationException("The PostgreSQL service launch did not supply an absolute TMPDIR.");
        // Trailing slashes are trimmed except for the root itself, so "/tmp/" becomes "/tmp" while
        // "/" stays "/".
        return configured.Length == 1 ? configured : configured.TrimEnd('/');
    }

    /// <summary>
    /// Children get only these five variables: a fixed system PATH, the C locale, and HOME from the
    /// environment or, if it is unset, from the user profile folder.
    /// </summary>
    internal static Dictionary<string, string?> LaunchEnvironment(string scratchDirectory) => new(StringComparer.Ordinal)
    {
        ["HOME"] = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ["PATH"] = "/usr/bin:/bin:/usr/sbin:/sbin",
        ["TMPDIR"] = scratchDirectory,
        ["LANG"] = "C",
        ["LC_ALL"] = "C"
    };

    internal static Task SignalAsync(System.Diagnostics.Process process, PostmasterSignal signal)
    {
        // kill returns nonzero on failure, and errno is then read from the last P/Invoke error.
        if (Kill(process.Id, (int)signal) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != 3) // ESRCH: the process has already exited.
                throw new IOException($"Signalling PostgreSQL process {process.Id} failed with errno {error}.");
        }

        // The signal is sent synchronously; the returned task does not wait for the process to
        // exit.
        return Task.CompletedTask;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastPInvokeError read the errno that kill set.
    /// </summary>
    [System.Runtime.InteropServices.LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static partial int Kill(int processId, int signal);
}
