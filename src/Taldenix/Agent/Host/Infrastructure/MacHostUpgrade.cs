using Taldenix.Agent.Host.AppIdentity.MacOS;
using Taldenix.Agent.Host.Core;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>How macOS stages a new shell and hands over to a helper to install it.</summary>
/// <remarks>
/// <para>
/// An application cannot replace the <c>.app</c> bundle it is executing out of
/// (<c>docs/platforms.md</c>).  <c>install host</c> stages the candidate in a directory
/// outside the bundle and hands over to a helper, which waits for this process to exit,
/// copies the candidate in with <c>/usr/bin/ditto</c> (which preserves what the signature
/// covers) and starts it again.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacHostUpgrade : HelperHostUpgrade
{
    /// <summary>Where the installed host lives.</summary>
    internal const string InstalledBundle = "/Applications/Taldenix.app";

    /// <summary><c>/usr/bin/ditto</c>, the tool that copies a bundle without disturbing its signature.</summary>
    internal const string Ditto = "/usr/bin/ditto";

    /// <summary>The upgrade for the installed host, placed around the running process.</summary>
    public MacHostUpgrade(
        Func<string, bool> requestClose,
        string helper,
        ILogger logger)
        : this(requestClose, logger, new HostUpgradePlacement(InstalledBundle, Environment.ProcessPath ?? string.Empty, Environment.ProcessId, helper, AppPaths.HostUpgradesDirectory))
    {
    }

    /// <summary>The testable form, with the placement given.</summary>
    internal MacHostUpgrade(Func<string, bool> requestClose, ILogger logger, HostUpgradePlacement placement)
        : base(requestClose, logger, placement)
    {
    }

    /// <inheritdoc />
    /// <remarks>
    /// The upgrade is offered only to an Arm64 process; one running under Rosetta 2 keeps the
    /// build it has.
    /// </remarks>
    public override bool IsSupported => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture is System.Runtime.InteropServices.Architecture.Arm64;

    /// <summary>The host executable inside the bundle.</summary>
    protected override string InstalledExecutable => "Contents/MacOS/Taldenix.Agent.Host.Desktop";

    /// <summary>The name the staged candidate bundle is given.</summary>
    protected override string CandidateName => "candidate.app";

    /// <summary>The directory the installer runs in.</summary>
    protected override string InstallerWorkingDirectory => "/";

    /// <inheritdoc />
    public override string InstallActionName => "install host";

    /// <summary>The installed bundle's build, read from its <c>Contents/Info.plist</c>.</summary>
    public override async Task<string?> ReadInstalledBuildAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Only InvalidDataException and IOException mean there is no readable installed build;
            // any other failure, cancellation included, propagates.
            MacBundleIdentity identity = await MacAppBundle.ReadIdentityAsync(InstallLocation, MacAppBundle.RunProcessAsync, cancellationToken).ConfigureAwait(false);
            return identity.Build;
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Archives the installed bundle with <c>ditto -c -k --sequesterRsrc</c>, the form
    /// <see cref="UnpackAsync(string,string,CancellationToken)"/> restores with <c>ditto -x -k --sequesterRsrc</c>.
    /// </summary>
    public override async Task PackAsync(string archivePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        // -c -k writes a zip archive and --sequesterRsrc keeps resource forks and extended
        // attributes in it; unpacking must use the same flags. Only the exit code is read.
        int exitCode = (await RunAsync(
            Ditto,
            ["-c", "-k", "--sequesterRsrc", InstallLocation, archivePath],
            cancellationToken).ConfigureAwait(false)).Item1;
        if (exitCode != 0)
        {
            throw new IOException("ditto could not pack the installed application.");
        }
    }

    /// <inheritdoc />
    public override async Task UnpackAsync(string archivePath, string bundlePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(bundlePath);
        // ditto copies into an existing directory rather than replacing it, so an earlier bundle's
        // files would mix with the unpacked ones.
        if (Path.Exists(bundlePath))
        {
            throw new IOException("The bundle to unpack into already exists.");
        }

        int exitCode = (await RunAsync(
            Ditto,
            ["-x", "-k", "--sequesterRsrc", archivePath, bundlePath],
            cancellationToken).ConfigureAwait(false)).Item1;
        if (exitCode != 0)
        {
            throw new IOException("ditto could not unpack the application.");
        }
    }

    /// <inheritdoc />
    /// <summary>Copies the candidate onto the host location, replacing the one already there.</summary>
    /// <remarks>
    /// <c>ditto</c> preserves the code signature and extended attributes that a managed
    /// <c>CopyDirectory</c> would drop.
    /// </remarks>
    protected override async Task CopyAsync(string source, string destination, CancellationToken cancellationToken)
    {
        // A nonzero exit becomes an IOException; ditto's output is not read.
        int exitCode = (await RunAsync(Ditto, [source, destination], cancellationToken).ConfigureAwait(false)).Item1;
        if (exitCode != 0)
        {
            throw new IOException("ditto could not copy the candidate.");
        }
    }
}
