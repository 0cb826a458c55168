/*
 * Tests the driver store against a package built on disk. A zip holding one fake library is hashed
 * into a catalog under the package, and an in-memory HTTP handler serves that zip, or a
 * bit-flipped copy of it, as the download. The first test takes one variant through a corrupt
 * install that fails, then a good install, a lease on its directory, and a removal that waits for
 * that lease. The second shows that a failed engine start gives back its driver leases, so removal
 * ends at once. Each test works inside its own temp root.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Host.Inference.Engine.Remote;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class DriverStoreTests
{
    /// <summary>
    /// Answers every request with 200 OK and the bytes the delegate returns at that moment, so a
    /// test can change what is served between two downloads.
    /// </summary>
    private sealed class Served(Func<byte[]> body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body()) });
    }

    // The desktop platform module installs the real probe at start (its Linux one is not in the build yet); the test installs this one.
    internal sealed class Probe : Taldenix.Agent.Host.Core.Agent.Tools.IRegularFileProbe
    {
        /// <summary>
        /// A path counts as a regular file only when File.Exists finds it and it is not a symbolic
        /// link (LinkTarget is null); a directory fails File.Exists.
        /// </summary>
        public bool IsRegularFile(string path) => File.Exists(path) && new FileInfo(path).LinkTarget is null;
    }

    [Fact]
    public async Task DownloadIsCheckedInstalledLeasedAndRemovedOnlyAfterTheLastRelease()
    {
        Taldenix.Agent.Host.Core.Agent.Tools.RegularFile.UseProbe(new Probe());
        Taldenix.Agent.Host.Core.FileModes.Use(new Taldenix.Agent.Host.Core.PosixFileModes());
        // This root holds both the package and the store's data directory, and the finally block
        // deletes it even when an assertion throws.
        var root = Directory.CreateTempSubdirectory("taldenix-drivers-").FullName;
        try
        {
            // The library goes into the zip as libggml.so. The catalog records the size and
            // SHA-256 of both the library and the whole archive.
            byte[] library = [1, 2, 3, 4, 5];
            using var zipped = new MemoryStream();
            using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, leaveOpen: true))
            await using (var entry = zip.CreateEntry("libggml.so").Open())
                await entry.WriteAsync(library);
            var archive = zipped.ToArray();
            var package = Path.Combine(root, "package");
            Directory.CreateDirectory(Path.Combine(package, "drivers"));
            // The catalog lists one non-bundled cpu variant of the ggml driver for linux-x64. Its
            // archive entry names ggml-cpu.zip, with the size and hash of the intact archive.
            await File.WriteAllTextAsync(Path.Combine(package, DriverCatalogFile.PackagePath), JsonSerializer.Serialize(new
            {
                format = 1, tensorSharpBuild = "1", rid = "linux-x64",
                artifacts = new[] { new {
                    driverId = "ggml", variant = "cpu", version = "1.0", bundled = false,
                    files = new[] { new { path = "libggml.so", size = library.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(library)), executable = false } },
                    fileName = "ggml-cpu.zip", size = archive.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(archive)),
                    backends = new[] { "cpu" }, entryLibrary = "libggml.so" } },
            }));

            // While this is true the handler serves the archive with every byte inverted (~b). The
            // copy has the same length but a different SHA-256, so it fails the catalog's hash.
            var corrupt = true;
            var prerequisites = new DriverPrerequisites([], new Dictionary<string, DriverBackendRequirement> { ["cpu"] = new(null, null, null) });
            var store = new DriverStore(Path.Combine(root, "data"), "linux-x64", new Uri("http://drivers.test/"), prerequisites,
                new HttpClient(new Served(() => corrupt ? [.. archive.Select(b => (byte)~b)] : archive)), TimeProvider.System);
            var owner = new InferenceGenerationIdentity("inference", "1.0", Guid.NewGuid());
            // The store is initialized, then the package is registered and activated for this
            // owner before anything is installed. Candidates are later acquired per owner.
            await store.InitializeAsync();
            await store.RegisterPackageAsync(new DriverPackage(owner, "pkg", "1.0", package));
            await store.ActivatePackageAsync(owner);

            await store.InstallAsync("ggml", "cpu");
            // A download that fails its check leaves the variant listed as Failed and gives the
            // owner no candidates.
            Assert.Equal(DriverVariantState.Failed, Assert.Single(store.Current.Variants).State);
            Assert.Empty(await store.AcquireCandidatesAsync(owner, "ggml", default));

            corrupt = false;
            // The same handler now serves the intact archive, so this retry installs the variant
            // and the extracted library keeps its original bytes.
            await store.InstallAsync("ggml", "cpu");
            var row = Assert.Single(store.Current.Variants);
            Assert.Equal(DriverVariantState.Installed, row.State);
            var candidate = Assert.Single(await store.AcquireCandidatesAsync(owner, "ggml", default));
            Assert.Equal(library, await File.ReadAllBytesAsync(Path.Combine(candidate.Directory, "libggml.so")));

            // While the candidate's lease is held, removal only marks the variant Removing and
            // keeps the directory. Releasing that last lease deletes the directory and returns the
            // variant to NotInstalled.
            await store.RemoveAsync(row.InstalledKey!);
            Assert.Equal(DriverVariantState.Removing, Assert.Single(store.Current.Variants).State);
            Assert.True(Directory.Exists(candidate.Directory));
            await store.ReleaseAsync(candidate.Lease);
            Assert.False(Directory.Exists(candidate.Directory));
            Assert.Equal(DriverVariantState.NotInstalled, Assert.Single(store.Current.Variants).State);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>An engine whose start fails lets go of the driver leases it acquired, so removing the driver then completes at once.</summary>
    [Fact]
    public async Task AnEngineStartThatFailsReleasesItsDriverLeases()
    {
        Taldenix.Agent.Host.Core.Agent.Tools.RegularFile.UseProbe(new Probe());
        Taldenix.Agent.Host.Core.FileModes.Use(new Taldenix.Agent.Host.Core.PosixFileModes());
        var root = Directory.CreateTempSubdirectory("taldenix-drivers-").FullName;
        try
        {
            byte[] library = [1, 2, 3];
            using var zipped = new MemoryStream();
            using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, leaveOpen: true))
            await using (var entry = zip.CreateEntry("libggml.so").Open())
                await entry.WriteAsync(library);
            var archive = zipped.ToArray();
            var package = Path.Combine(root, "package");
            Directory.CreateDirectory(Path.Combine(package, "drivers"));
            await File.WriteAllTextAsync(Path.Combine(package, DriverCatalogFile.PackagePath), JsonSerializer.Serialize(new
            {
                format = 1, tensorSharpBuild = "1", rid = "linux-x64",
                artifacts = new[] { new {
                    driverId = "ggml", variant = "cpu", version = "1.0", bundled = false,
                    files = new[] { new { path = "libggml.so", size = library.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(library)), executable = false } },
                    fileName = "ggml-cpu.zip", size = archive.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(archive)),
                    backends = new[] { "cpu" }, entryLibrary = "libggml.so" } },
            }));
            var store = new DriverStore(Path.Combine(root, "data"), "linux-x64", new Uri("http://drivers.test/"),
                new DriverPrerequisites([], new Dictionary<string, DriverBackendRequirement> { ["cpu"] = new(null, null, null) }),
                new HttpClient(new Served(() => archive)), TimeProvider.System);
            var owner = new InferenceGenerationIdentity("inference", "1.0", Guid.NewGuid());
            await store.InitializeAsync();
            await store.RegisterPackageAsync(new DriverPackage(owner, "pkg", "1.0", package));
            await store.ActivatePackageAsync(owner);
            await store.InstallAsync("ggml", "cpu");
            // The launcher's StartAsync always returns a faulted task, so the engine start throws
            // InvalidOperationException after asking the store for ggml.
            var launcher = Taldenix.Tests.Remote.RemoteFake.Of<IEngineLauncher>(("StartAsync", _ =>
                Task.FromException<IEngineProcess>(new InvalidOperationException("The engine host did not start."))));

            await Assert.ThrowsAsync<InvalidOperationException>(() => RemoteTensorEngine.StartAsync(launcher, store, "ggml",
                new EngineLaunchRequest(owner, package, "engine.dll", "Engine", EngineProcessPurpose.Engine, []),
                new EngineInitialize(3, "1", "whisper", "taldenix.tensor.whisper", default, default, root, root, "linux-x64", []),
                RemoteEngineOptions.Default, CancellationToken.None));
            // A lease kept by the failed start would hold the variant at Removing, as in the first
            // test. Reaching NotInstalled at once shows the lease was released.
            await store.RemoveAsync(Assert.Single(store.Current.Variants).InstalledKey!);
            Assert.Equal(DriverVariantState.NotInstalled, Assert.Single(store.Current.Variants).State);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
