/*
 * Locates, installs and connects to the host-tools local service on the current operating system.
 * ConnectAsync and StopServiceAsync both pick a platform implementation and build a package
 * installation from the package folder's manifest and payload, plus two values stamped into this
 * assembly's metadata. They hand that installation to the platform, which returns the registration
 * a ServiceConnector needs. ConnectAsync wraps the resulting subscription in a HostToolsClient,
 * while StopServiceAsync only stops the service and treats a missing service or runtime as nothing
 * to do. Each launch the connector reports is watched in the background, and its exit is written
 * to trace output.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Taldenix.LocalServices;

namespace Taldenix.Inference.Connect.HostTools;

public static class HostToolsRuntime
{
    // The package folder the layout carries inside its own package.
    public const string PackageFolder = "hosttools/service";

    /// <summary>
    /// Checked in the order macOS, Linux, Windows; any other OS throws before anything is read or
    /// installed.
    /// </summary>
    static IServicePlatform CreatePlatform()
    {
        if (OperatingSystem.IsMacOS()) return new Taldenix.LocalServices.Platform.MacOS.ServicePlatform();
        if (OperatingSystem.IsLinux()) return new Taldenix.LocalServices.Platform.Linux.ServicePlatform();
        if (OperatingSystem.IsWindows()) return new Taldenix.LocalServices.Platform.Windows.ServicePlatform();
        throw new PlatformNotSupportedException("The host-tools service runs on macOS, Linux and Windows.");
    }

    // Connect reads the package the layout laid, installs or repairs it under the caller's
    // folders, and connects.
    public static async Task<HostToolsClient> ConnectAsync(
        string package, ServiceFolders folders, CancellationToken cancellationToken = default)
    {
        var platform = CreatePlatform();
        var registration = await InstallAsync(platform, package, folders, cancellationToken)
            .ConfigureAwait(false);
        // ObserveLaunch is passed so that every service launch the connector starts gets its exit
        // traced.
        var connector = new ServiceConnector(platform, registration, ObserveLaunch);
        var subscription = await connector.ConnectAsync(cancellationToken).ConfigureAwait(false);
        return new HostToolsClient(subscription);
    }

    // StopServiceAsync resolves the installed service from the package and stops it. When no
    // service is available it returns without effect.
    public static async Task StopServiceAsync(
        string package, string pluginData, CancellationToken cancellationToken = default)
    {
        var platform = CreatePlatform();
        try
        {
            // Stopping resolves the registration from the package like connecting, but without
            // CreateIfMissing it installs and repairs nothing.
            var registration = await InstallAsync(
                platform, package, new ServiceFolders(pluginData, null, false), cancellationToken)
                .ConfigureAwait(false);
            await new ServiceConnector(platform, registration, ObserveLaunch)
                .StopAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ServiceProtocolException exception)
            when (exception.Code is Taldenix.LocalServices.Contracts.ServiceErrorCode.Unavailable
                or Taldenix.LocalServices.Contracts.ServiceErrorCode.RuntimeUnavailable)
        {
            // No service or client installed under this root: nothing to stop.
        }
    }

    static async Task<ServiceRegistration> InstallAsync(
        IServicePlatform platform, string package, ServiceFolders folders,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(package);
        ArgumentNullException.ThrowIfNull(folders);

        // ToDictionary throws if the assembly carries the same metadata key twice.
        var metadata = typeof(HostToolsRuntime).Assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .ToDictionary(a => a.Key, a => a.Value, StringComparer.Ordinal);
        // The package folder is expected to hold a payload directory with a manifest.json beside
        // it.
        var payloadPath = Path.Combine(package, "payload");
        var manifestBytes = await File.ReadAllBytesAsync(Path.Combine(package, "manifest.json"),
            cancellationToken).ConfigureAwait(false);
        // BuildDigest is computed from the parsed manifest and passed alongside the client digest
        // stamped into this assembly.
        var manifest = ServicePackageManifest.Parse(manifestBytes);
        var installation = new ServicePackageInstallation(
            Taldenix.LocalServices.Contracts.ServiceFamily.Proprietary,
            Metadata(metadata, "HostTools.LayoutId"),
            Metadata(metadata, "HostTools.ClientBuildDigest"),
            payloadPath, manifest, manifest.BuildDigest(), folders);
        return await platform.InstallAsync(installation, cancellationToken).ConfigureAwait(false);
    }

    static void ObserveLaunch(ServiceLaunchObservation launch)
    {
        // Discarding the task keeps the connector's callback synchronous; ObserveExitAsync catches
        // everything, so the discarded task never ends faulted.
        _ = ObserveExitAsync(launch);
    }

    static async Task ObserveExitAsync(ServiceLaunchObservation launch)
    {
        try
        {
            // Waits for the launch's completion, then traces the attempt id with its exit code.
            var exit = await launch.Completion.ConfigureAwait(false);
            System.Diagnostics.Trace.TraceInformation(
                "Host-tools service attempt {0} exited with code {1}.", launch.AttemptId, exit.ExitCode);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceError(
                "Host-tools service attempt {0} exit observation failed: {1}", launch.AttemptId, exception);
        }
    }

    static string Metadata(IReadOnlyDictionary<string, string> metadata, string key)
    {
        // A present key whose value is empty or whitespace is rejected the same as a missing key,
        // so the installation never gets a blank layout id or client digest.
        if (!metadata.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException($"The host-tools client is missing {key}.");
        return value;
    }
}
