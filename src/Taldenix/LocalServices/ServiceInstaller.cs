using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>Sets up and removes one service's private state, and stops it only with its owner's say-so.</summary>
internal static class ServiceInstaller
{
    /// <summary>
    /// The one registration file in the service root. It names the state and the model and never a secret.
    /// </summary>
    private const string RegistrationFile = "registration.json";

    /// <summary>Scratch folders outside the service root are named by a short hash of the Plugin data folder, so the hash must be unlikely to repeat.</summary>
    private const int HashCharacters = 16;

    /// <summary>Returns how the owner launches one, after first setting it up in the named Plugin data folder.</summary>
    internal static async Task<ServiceRegistration> InstallAsync(
        ServiceFileSystem files,
        ServicePackageInstallation installation,
        string userHome,
        string userTemporaryDirectory,
        CancellationToken cancellationToken)
    {
        var folders = installation.Folders;
        var pluginData = Path.GetFullPath(folders.PluginData);
        var rootPath = ServiceRoot(pluginData);
        // Without CreateIfMissing nothing is created: a missing root or registration file means no
        // owner set this service up.
        var root = folders.CreateIfMissing
            ? files.OpenPrivateDirectory(rootPath)
            : files.OpenExistingPrivateDirectory(rootPath) ?? throw NotInstalled(pluginData);
        try
        {
            if (!folders.CreateIfMissing && root.ReadPrivateFile(RegistrationFile, 4096) is null)
            {
                throw NotInstalled(pluginData);
            }
            var cachePath = Path.Combine(rootPath, "packages");
            using var cache = folders.CreateIfMissing
                ? ServicePackageCache.Open(files, cachePath)
                : ServicePackageCache.OpenExisting(files, cachePath);
            // The catalog lease is held for the rest of setup, so installing, publishing startup
            // state and collecting old packages do not interleave with another owner.
            using var catalog = await cache.AcquireCatalogAsync(cancellationToken).ConfigureAwait(false);
            // Only a creating setup installs and pins a package; the pin keeps it from being
            // collected until the finally below releases it.
            var pin = folders.CreateIfMissing
                ? await cache.InstallLockedAsync(
                    installation.PackageDirectory, installation.Manifest, installation.ServiceBuildDigest,
                    cancellationToken).ConfigureAwait(false)
                : null;
            try
            {
                var modelPath = folders.ModelFiles is { } model ? Path.GetFullPath(model) : null;
                var storePath = Path.Combine(pluginData, "store");
                // The registration is read again under the catalog lease, so the earlier existence
                // check may be stale by now.
                var recorded = root.ReadPrivateFile(RegistrationFile, 4096);
                Registration registration;
                if (recorded is null)
                {
                    if (!folders.CreateIfMissing)
                    {
                        throw NotInstalled(pluginData);
                    }
                    // The durable store id is minted and recorded before the service
                    // gets its first chance to publish state.
                    var storeIdentity = installation.StoreIdentity?.Invoke(storePath) ?? Guid.NewGuid();
                    registration = new Registration(storeIdentity, installation.LayoutId, modelPath);
                    root.PublishPrivateFile(
                        RegistrationFile,
                        JsonSerializer.SerializeToUtf8Bytes(registration, Json),
                        4096);
                }
                else
                {
                    registration = Parse(recorded);
                    // A layout change is refused rather than rewritten, because the recorded store
                    // was laid out under the old identity.
                    if (registration.LayoutId != installation.LayoutId)
                    {
                        throw new ServiceProtocolException(ServiceErrorCode.Incompatible);
                    }
                    // A setup that names no model path keeps the recorded one; only a different,
                    // named path rewrites the file.
                    if (folders.CreateIfMissing && modelPath is not null &&
                        !string.Equals(modelPath, registration.ModelPath, StringComparison.Ordinal))
                    {
                        registration = registration with { ModelPath = modelPath };
                        root.PublishPrivateFile(
                            RegistrationFile,
                            JsonSerializer.SerializeToUtf8Bytes(registration, Json),
                            4096);
                    }
                }
                // State clearing and startup state publication are selected separately,
                // but both happen under the catalog lease that installed the package.
                if (folders.CreateIfMissing)
                {
                    if (installation.StartupStateToClear is { } clearing)
                    {
                        ServiceStartupFiles.ClearState(root, clearing);
                    }
                    if (installation.StartupState is { } startup)
                    {
                        ServiceStartupFiles.PublishState(root, startup);
                    }
                    // Prefer the installed package, then collect the ones no longer preferred.
                    await cache.SetPreferredLockedAsync(pin!.BuildDigest, cancellationToken).ConfigureAwait(false);
                    cache.CollectUnpreferredLocked();
                }
                var runtime = Path.Combine(rootPath, "runtime");
                // Some families keep their scratch folder outside the service root, named after the Plugin data folder.
                var scratch = ScratchDirectory(installation.Family, pluginData, rootPath, userTemporaryDirectory);
                if (folders.CreateIfMissing)
                {
                    // The directories are opened only to create them with private permissions and
                    // are closed at once.
                    using (files.OpenPrivateDirectory(runtime))
                    {
                    }
                    using (files.OpenPrivateDirectory(scratch))
                    {
                    }
                }
                var storeId = registration.StoreId;
                var layoutId = registration.LayoutId;
                // The model path is read again for every launch, so changing it before the next launch is enough.
                return new ServiceRegistration(
                    installation.Family,
                    runtime,
                    cachePath,
                    storeId,
                    layoutId,
                    installation.ClientBuildDigest,
                    userHome,
                    scratch,
                    (package, attempt) =>
                    {
                        // The registration file is reread at each launch, so a model path
                        // published by a later setup reaches the next attempt without a new
                        // ServiceRegistration.
                        var current = ReadRegistration(files, rootPath).ModelPath;
                        List<string> values =
                        [
                            "--family", installation.Family.ToString(),
                            "--store-id", storeId.ToString("D"),
                            "--layout-id", layoutId,
                            "--runtime-path", runtime,
                            "--store-path", storePath,
                            "--package-cache-path", cachePath,
                            "--build-digest", package.BuildDigest,
                            "--attempt-id", attempt.ToString("D"),
                        ];
                        // The Memory service always takes a model argument, empty when no model
                        // path is recorded; other families get it only when one is recorded.
                        if (current is not null || installation.Family == ServiceFamily.Memory)
                        {
                            values.AddRange(["--model-path", current ?? string.Empty]);
                        }
                        return values;
                    });
            }
            finally
            {
                pin?.Dispose();
            }
        }
        finally
        {
            root.Dispose();
        }
    }

    /// <summary>Refuses a registration whose service was never set up.</summary>
    internal static void RequireInstalled(ServiceFileSystem files, ServiceRegistration registration)
    {
        // A missing registration file means the service was never set up.
        ReadRegistration(files, RootOf(registration));
    }

    /// <summary>
    /// The owner's Plugin data folder for one setup: the parent of its service root.
    /// </summary>
    internal static string PluginDataOf(ServiceRegistration registration) =>
        Path.GetDirectoryName(RootOf(registration)) ??
        throw new ArgumentException("The service registration has no owner folder.", nameof(registration));

    /// <summary>Waits only until one installed service has fully released its runtime lease.</summary>
    internal static async Task WaitUntilStoppedAsync(
        ServiceFileSystem files,
        string pluginData,
        CancellationToken cancellationToken)
    {
        // A relative path would resolve against the current directory and could point at another
        // owner's runtime folder.
        if (!IsAbsolute(pluginData))
        {
            throw new ArgumentException("A Plugin data folder must be an absolute path.", nameof(pluginData));
        }
        var runtime = Path.Combine(
            ServiceRoot(Path.GetFullPath(pluginData)),
            "runtime");
        while (true)
        {
            using var owner = files.OpenExistingPrivateDirectory(runtime);
            // A missing runtime folder counts as stopped; otherwise the loop polls every 100 ms
            // until the owner lease is released or the token cancels.
            if (owner is null || !owner.IsLeaseHeld("owner.lock"))
            {
                return;
            }
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Refuses a setup without a family, a layout identity, absolute folders or a valid client build digest.</summary>
    internal static void Validate(ServicePackageInstallation installation)
    {
        ArgumentNullException.ThrowIfNull(installation);
        // Layout identities are limited to 128 characters with no control characters, since they
        // are passed on the command line.
        if (!Enum.IsDefined(installation.Family) || string.IsNullOrWhiteSpace(installation.LayoutId) ||
            installation.LayoutId.Length > 128 || installation.LayoutId.Any(char.IsControl))
        {
            throw new ArgumentException("A service installation requires a family and layout identity.", nameof(installation));
        }
        // The model folder is optional, but when it is named it must be absolute like the Plugin
        // data folder.
        if (installation.Folders is not { } folders ||
            !IsAbsolute(folders.PluginData) ||
            folders.ModelFiles is { } model && !IsAbsolute(model))
        {
            throw new ArgumentException(
                "A service installation requires an absolute Plugin data folder, and an absolute Model files folder when it names one.",
                nameof(installation));
        }
        ServicePackageManifest.ValidateDigest(installation.ClientBuildDigest);
    }

    /// <summary>
    /// The one folder under a Plugin data folder that a service holds for itself.
    /// </summary>
    private static string ServiceRoot(string pluginData)
    {
        return Path.Combine(pluginData, "service");
    }

    /// <summary>
    /// Where a service keeps its scratch files. PostgreSQL uses a short folder named by a hash of the Plugin data
    /// folder, under the per-user runtime folder on Linux and the user's temporary folder elsewhere; Chromium does the
    /// same under the per-user runtime folder on Linux. All others use the service root.
    /// </summary>
    internal static string ScratchDirectory(
        ServiceFamily family, string pluginData, string rootPath, string userTemporaryDirectory)
    {
        if (family == ServiceFamily.Postgres)
        {
            var temp = userTemporaryDirectory;
            if (OperatingSystem.IsLinux())
            {
                // Unix-domain socket paths are length-limited, so prefer the
                // user's private runtime directory.
                temp = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? string.Empty;
                if (temp.Length == 0)
                {
                    throw new ServiceProtocolException(
                        ServiceErrorCode.Unavailable,
                        "The PostgreSQL service needs XDG_RUNTIME_DIR, which this session does not set.");
                }
            }
            return PostgreSqlRuntimeScratch(pluginData, temp);
        }
        if (family != ServiceFamily.Chromium || !OperatingSystem.IsLinux())
        {
            return Path.Combine(rootPath, "scratch");
        }
        return LinuxChromiumRuntimeScratch(
            pluginData,
            Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR"));
    }

    /// <summary>
    /// Chromium's scratch is outside the service root under XDG_RUNTIME_DIR; an unset or empty
    /// variable fails instead of falling back.
    /// </summary>
    internal static string LinuxChromiumRuntimeScratch(string pluginData, string? runtimeDirectory)
        => string.IsNullOrEmpty(runtimeDirectory)
            ? throw new ServiceProtocolException(
                ServiceErrorCode.Unavailable,
                "The panel browser needs XDG_RUNTIME_DIR, which this session does not set.")
            : Path.Combine(runtimeDirectory, "taldenix-chromium-" + ShortHash(pluginData));

    /// <summary>PostgreSQL puts a Unix socket path inside this directory, so it is kept just as short as Chromium's.</summary>
    internal static string PostgreSqlRuntimeScratch(string pluginData, string? runtimeDirectory)
        => Path.Combine(runtimeDirectory!, "taldenix-pg-" + ShortHash(pluginData));

    private static string ShortHash(string pluginData)
    {
        // Hex of SHA-256 over the UTF-8 folder path, cut to 16 characters, gives 64 bits; the same
        // Plugin data folder always maps to the same scratch folder.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(pluginData))).Substring(0, HashCharacters);
    }

    private static string RootOf(ServiceRegistration registration)
    {
        // The service root is found as the parent of the runtime path, which this class always
        // places directly under it.
        return Path.GetDirectoryName(registration.RuntimePath) ??
               throw new ArgumentException("The service registration has no service folder.", nameof(registration));
    }

    /// <summary>Reads one installed service's registration, or refuses when it was never set up.</summary>
    private static Registration ReadRegistration(ServiceFileSystem files, string rootPath)
    {
        using var root = files.OpenExistingPrivateDirectory(rootPath);
        var recorded = root?.ReadPrivateFile(RegistrationFile, 4096);
        return recorded is not null
            ? Parse(recorded)
            : throw NotInstalled(Path.GetDirectoryName(rootPath) ?? rootPath);
    }

    private static Registration Parse(byte[] bytes)
    {
        var value = JsonSerializer.Deserialize<Registration>(bytes, Json) ??
                    throw new InvalidDataException("The service registration is missing.");
        // A registration with an empty store id, a blank layout, or a relative model path is
        // refused as invalid data.
        if (value.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(value.LayoutId) ||
            value.ModelPath is { } saved && !IsAbsolute(saved))
        {
            throw new InvalidDataException("The service registration is invalid.");
        }
        return value;
    }

    private static bool IsAbsolute(string? path)
    {
        return path is not null && Path.IsPathFullyQualified(path) &&
               !path.Any(char.IsControl);
    }

    private static ServiceProtocolException NotInstalled(string pluginData)
    {
        return new ServiceProtocolException(
            ServiceErrorCode.RuntimeUnavailable,
            "No owner set up the service in " + pluginData + ".");
    }

    /// <summary>
    /// Deserialization is strict: required fields, nullability, unknown members and duplicate
    /// properties are all enforced, and names match case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>This private setup record binds one durable store identity and layout to the optional model path.</summary>
    private sealed record Registration(
        Guid StoreId,
        string LayoutId,
        string? ModelPath);
}
