/*
 * Supplies the Linux pieces of the inline platform: the Linux service platform and file system, a
 * check on process architecture, and a scratch directory with a launch environment taken from
 * UnixLaunch. Starting, identifying, finding and stopping processes go to the shared
 * InlineProcesses helpers, and UnixLaunch.SignalAsync is passed in to signal the postmaster.
 */
namespace Taldenix.PostgreSQL.Inline;

using Taldenix.LocalServices;

/// <summary>Admits Linux x64 and arm64 and launches from the service's scratch directory, as on macOS.</summary>
internal sealed class LinuxInlinePlatform : IInlinePlatform
{
    /// <summary>
    /// Each platform object creates its own service platform and file system instances.
    /// </summary>
    public IServicePlatform Services { get; } = new Taldenix.LocalServices.Platform.Linux.ServicePlatform();
    public ServiceFileSystem Files { get; } = new Taldenix.LocalServices.Platform.Linux.LinuxServiceFileSystem();

    public void EnsureSupported()
    {
        // Checks the architecture the current process runs as; anything other than x64 or arm64
        // throws the exception built by UnsupportedInlinePlatform.
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture is not
            (System.Runtime.InteropServices.Architecture.X64 or System.Runtime.InteropServices.Architecture.Arm64))
            throw UnsupportedInlinePlatform.Unsupported();
    }

    /// <summary>
    /// Computed again on every read, because the property is expression-bodied.
    /// </summary>
    public string ScratchDirectory => UnixLaunch.ScratchDirectory();

    /// <summary>
    /// The child's environment is built from the scratch directory each time a process starts.
    /// </summary>
    public System.Diagnostics.Process StartProcess(string executable, IReadOnlyList<string> arguments, string workingDirectory) =>
        InlineProcesses.Start(executable, arguments, workingDirectory, UnixLaunch.LaunchEnvironment(ScratchDirectory));

    public ProcessIdentity ReadIdentity(System.Diagnostics.Process process) => InlineProcesses.Identity(process);

    public System.Diagnostics.Process OpenMatchingProcess(ProcessIdentity identity) => InlineProcesses.OpenMatching(identity);

    public Task StopPostmasterAsync(PostmasterIdentity identity, CancellationToken token) =>
        InlineProcesses.StopPostmasterAsync(identity, UnixLaunch.SignalAsync, token);

    public Task TerminateChildAsync(System.Diagnostics.Process process, CancellationToken token) =>
        InlineProcesses.TerminateChildAsync(process, token);
}
