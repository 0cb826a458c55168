/*
 * Installs a one-file package through the Linux ServicePlatform, then counts the launch arguments
 * that the registration builds for a pinned installation, once for each service family.
 */
using System.Security.Cryptography;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Xunit;

namespace Taldenix.Tests.LocalServices;

public sealed class ServiceInstallerTests
{
    /// <summary>
    /// The Memory service takes exactly nine name/value pairs, so its launch arguments carry
    /// --model-path even when no model is recorded; PostgreSQL's carry eight.
    /// </summary>
    [Theory]
    [InlineData(ServiceFamily.Memory, 18)]
    [InlineData(ServiceFamily.PostgreSql, 16)]
    public async Task LaunchArgumentsMatchWhatTheServiceProgramTakes(ServiceFamily family, int count)
    {
        using var scope = new ServiceScope();
        var package = Directory.CreateDirectory(Path.Combine(scope.Root, "package")).FullName;
        var program = Path.Combine(package, "service");
        await File.WriteAllTextAsync(program, "#!/bin/sh\n");
        // Gives the script user execute permission. The manifest then records its exact byte
        // length and lowercase SHA-256, so the package on disk matches what is installed.
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var bytes = await File.ReadAllBytesAsync(program);
        var manifest = new ServicePackageManifest(1, "service", [],
            [new ServicePackageFile("service", bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), true)]);
        var platform = new Taldenix.LocalServices.Platform.Linux.ServicePlatform();
        var registration = await platform.InstallAsync(new ServicePackageInstallation(
            family, "layout", new string('a', 64), package, manifest, manifest.BuildDigest(),
            new ServiceFolders(Path.Combine(scope.Root, "data"), null!, true)));
        using var installation = platform.OpenInstallation(registration);
        using var pin = await installation.PinPreferredAsync();
        var arguments = registration.BuildArguments(pin, Guid.NewGuid());
        // Arguments are counted as separate strings, so each name/value pair adds two: 9 pairs
        // give 18 and 8 pairs give 16.
        Assert.Equal(count, arguments.Count);
        // --model-path must be present for Memory and absent for PostgreSQL.
        Assert.Equal(family == ServiceFamily.Memory, arguments.Contains("--model-path"));
    }
}
