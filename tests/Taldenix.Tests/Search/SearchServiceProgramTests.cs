using System.Diagnostics;
using System.Text.Json;
using Taldenix.LocalServices;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Tests.LocalServices;
using Xunit;

namespace Taldenix.Tests.Search;

/// <summary>
/// The search service program and memory-import as built: memory-import's folder holds the search
/// package (service/) that SearchClientRuntime installs and starts, with inline PostgreSQL inside it.
/// </summary>
public sealed class SearchServiceProgramTests
{
    internal static readonly string ImportFolder = Path.GetDirectoryName(Path.GetFullPath(Directory.GetFiles(
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "build", "memory-import", "bin"),
        "memory-import", SearchOption.AllDirectories).Single()))!;

    private static readonly string ServiceProgram = Path.Combine(ImportFolder, "service", "payload", "Taldenix.Search.Service");

    /// <summary>--write-store-schema writes the migrations the client checks a store against.</summary>
    [Fact]
    public async Task WritesTheStoreSchema()
    {
        var schema = Path.Combine(Directory.CreateTempSubdirectory("taldenix-schema-").FullName, "store-schema.json");
        Assert.Equal(0, (await RunAsync(ServiceProgram, "--write-store-schema", schema)).Exit);
        using var json = JsonDocument.Parse(await File.ReadAllBytesAsync(schema));
        Directory.Delete(Path.GetDirectoryName(schema)!, true);
        Assert.Equal("postgresql", json.RootElement.GetProperty("engine").GetString());
        Assert.Equal(["20261104184750_MemoryStorePostgreSql", "20261104221023_SessionHistoryStart"],
            json.RootElement.GetProperty("knownMigrations").EnumerateArray().Select(id => id.GetString()));
    }

    /// <summary>Anything but nine flag/value pairs, or a value that does not parse, exits 2 before a store is touched.</summary>
    [Theory]
    [InlineData("--family", "Search")]
    [InlineData("--family", "Search", "--store-id", "not-a-guid", "--layout-id", "l", "--runtime-path", "/r", "--store-path", "/s",
        "--package-cache-path", "/p", "--build-digest", "d", "--attempt-id", "8b5f3c1e-8a4e-4a57-9d5e-0c3c4c1b2a11", "--model-path", "/m")]
    public async Task SearchServiceRefusesABadArgumentList(params string[] arguments) =>
        Assert.Equal(2, (await RunAsync(ServiceProgram, arguments)).Exit);

    /// <summary>
    /// memory-import on a store the owner installed: nothing to import in a fresh store (exit 0), and
    /// a legacy store that is not a Memory store fails (exit 1).
    /// </summary>
    [Fact]
    public async Task MemoryImportExitsOnAnInstalledStore()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(MemoryImportExitsOnAnInstalledStore))) return;
        using var scope = new ServiceScope();
        var data = Path.Combine(scope.Root, "data");
        var models = Directory.CreateDirectory(Path.Combine(scope.Root, "models")).FullName;
        await SearchClientRuntime.SelectRetainedServiceAsync(new ServiceFolders(data, models, true), ImportFolder, Guid.NewGuid());
        string[] arguments = ["--plugin-data", data, "--model-files", models, "--owner-plugin", "taldenix.memory",
            "--owner-version", "1.0.0", "--owner-fingerprint", "f00d"];
        var fresh = await RunAsync(Path.Combine(ImportFolder, "memory-import"), arguments);
        Assert.True(fresh.Exit == 0, fresh.Output);
        Assert.Contains("nothing to import", fresh.Output);

        var legacy = Path.Combine(data, "store", "memory.sqlite3");
        await File.WriteAllTextAsync(legacy, "not a database");
        var broken = await RunAsync(Path.Combine(ImportFolder, "memory-import"), arguments);
        Assert.True(broken.Exit == 1, broken.Output);
    }

    /// <summary>
    /// memory-import on a legacy SQLite store the owner's first install found: the store keeps the
    /// legacy store's identity, its memory record is copied into PostgreSQL (exit 0), and a second
    /// run finds nothing left to import.
    /// </summary>
    [Fact]
    public async Task MemoryImportConvertsALegacyStore()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(MemoryImportConvertsALegacyStore))) return;
        using var scope = new ServiceScope();
        var (_, arguments) = await InstallOverLegacyStoreAsync(scope);
        var imported = await RunAsync(Path.Combine(ImportFolder, "memory-import"), arguments);
        Assert.True(imported.Exit == 0 && imported.Output.Contains("memory-import: imported."), imported.Output);
        var again = await RunAsync(Path.Combine(ImportFolder, "memory-import"), arguments);
        Assert.True(again.Exit == 0 && again.Output.Contains("nothing to import"), again.Output);
    }

    /// <summary>
    /// On the store memory-import opened, SearchClientRuntime starts the search service program and
    /// connects: a folder registered through the client is indexed, and search.query finds its text
    /// file by a word of its text (full text) and by part of its name (trigram).
    /// </summary>
    [Fact]
    public async Task ClientRuntimeStartsTheServiceThatFindsARegisteredFolder()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(ClientRuntimeStartsTheServiceThatFindsARegisteredFolder))) return;
        using var scope = new ServiceScope();
        var (folders, arguments) = await InstallOverLegacyStoreAsync(scope);
        var imported = await RunAsync(Path.Combine(ImportFolder, "memory-import"), arguments);
        Assert.True(imported.Exit == 0, imported.Output);
        var notes = Directory.CreateDirectory(Path.Combine(scope.Root, "notes")).FullName;
        await File.WriteAllTextAsync(Path.Combine(notes, "harvest-plan.txt"), "The orchard picks apples after the first frost.");

        await using var client = await SearchClientRuntime.ConnectAsync(new SearchPackagePlatform(), folders with { CreateIfMissing = false }, default);
        var change = new SourceChange(Guid.NewGuid(),
            new SourceRegistration(Guid.NewGuid(), "Notes", RegisteredSourceKind.FileSystem, notes, null, new SourceExclusions([], []), false),
            null, new SourceExclusions([], []));
        // The service reopens its committed store before it serves (up to two minutes on a loaded machine); until then it refuses calls.
        StorageReply<SourceRevision>? saved = null;
        for (var wait = 0; saved is null; wait++)
            try { saved = await client.SaveAsync(change); }
            catch (ServiceProtocolException) when (wait < 1200) { await Task.Delay(100); }
        Assert.True(saved.Error is null, saved.Error?.ToString());
        async Task<IReadOnlyList<SearchHit>> HitsAsync(string query, SearchMode mode)
        {
            IReadOnlyList<SearchHit> hits = [];
            for (var wait = 0; wait < 300 && hits.Count == 0; wait++)
            {
                var found = await client.SearchAsync(new SearchRequest(query, SearchDomain.All, mode, [],
                    new GitSelection(GitSelectionKind.CurrentWorkingCopies, []), 10, false) { AccountKey = "account" });
                Assert.True(found.Error is null, found.Error?.ToString());
                hits = found.Value!.Hits;
                if (hits.Count == 0) await Task.Delay(100);
            }
            return hits;
        }
        Assert.Equal("harvest-plan.txt", Assert.Single(await HitsAsync("frost", SearchMode.ExactText)).Title);
        Assert.Equal("harvest-plan.txt", Assert.Single(await HitsAsync("vest-pl", SearchMode.Name)).Title);
        await SearchClientRuntime.StopServiceAsync(folders with { CreateIfMissing = false, ModelFiles = null });
    }

    /// <summary>
    /// A legacy SQLite store (one memory record) in the owner's private folder, as the old service
    /// left it, and the search package of memory-import's folder installed over it by its owner.
    /// </summary>
    internal static async Task<(ServiceFolders Folders, string[] Arguments)> InstallOverLegacyStoreAsync(ServiceScope scope)
    {
        var data = Path.Combine(scope.Root, "data");
        var models = Directory.CreateDirectory(Path.Combine(scope.Root, "models")).FullName;
        var store = Directory.CreateDirectory(Path.Combine(Directory.CreateDirectory(data, Private).FullName, "store"), Private).FullName;
        await using (var legacy = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(store, "memory.sqlite3") + ";Pooling=False"))
        {
            await legacy.OpenAsync();
            await using var command = legacy.CreateCommand();
            command.CommandText = $"""
                CREATE TABLE __EFMigrationsHistory(MigrationId TEXT PRIMARY KEY, ProductVersion TEXT);
                INSERT INTO __EFMigrationsHistory VALUES ('20250101000000_MemoryStore', '9.0.0');
                CREATE TABLE store_identity(StoreId TEXT, ProcessingRevision INTEGER, OcrLanguages TEXT, TranscriptSourceId TEXT, AttachmentsFolder TEXT);
                INSERT INTO store_identity VALUES ('{Guid.NewGuid()}', 3, '["eng"]', NULL, NULL);
                CREATE TABLE records(Id TEXT PRIMARY KEY, Kind TEXT, AccountKey TEXT, Title TEXT, Text TEXT, Revision INTEGER, CreatedTicks INTEGER, UpdatedTicks INTEGER);
                INSERT INTO records VALUES ('{Guid.NewGuid()}', 'memory', 'account', 'Tea', 'Green tea steeps at eighty degrees.', 1, 1, 1);
                CREATE TABLE index_items(Id INTEGER PRIMARY KEY, Kind INTEGER, MessageId TEXT, RecordId TEXT, SourceId TEXT, State INTEGER);
                CREATE TABLE index_chunks(Id INTEGER PRIMARY KEY, ItemId INTEGER, StartByte INTEGER, ByteLength INTEGER, Excerpt TEXT);
                CREATE TABLE index_terms(searchtext TEXT);
                CREATE TABLE index_names(searchname TEXT);
                """;
            await command.ExecuteNonQueryAsync();
        }
        var folders = new ServiceFolders(data, models, true);
        await SearchClientRuntime.SelectRetainedServiceAsync(folders, ImportFolder, Guid.NewGuid());
        return (folders, ["--plugin-data", data, "--model-files", models, "--owner-plugin", "taldenix.memory",
            "--owner-version", "1.0.0", "--owner-fingerprint", new string('f', 64)]);
    }

    /// <summary>
    /// The Linux platform installing the search package of memory-import's folder: beside the test's
    /// own library, service/ holds the Chromium service package.
    /// </summary>
    internal sealed class SearchPackagePlatform : IServicePlatform
    {
        private readonly IServicePlatform platform = new Taldenix.LocalServices.Platform.Linux.ServicePlatform();

        public async Task<ServiceRegistration?> InstallAsync(ServicePackageInstallation installation, CancellationToken cancellationToken = default)
        {
            var manifest = ServicePackageManifest.Parse(await File.ReadAllBytesAsync(Path.Combine(ImportFolder, "service", "manifest.json"), cancellationToken));
            return await platform.InstallAsync(installation with
            {
                PackageDirectory = Path.Combine(ImportFolder, "service", "payload"), Manifest = manifest, ServiceBuildDigest = manifest.BuildDigest(),
            }, cancellationToken);
        }

        public IServiceInstallation OpenInstallation(ServiceRegistration registration) => platform.OpenInstallation(registration);
        public Task<IServiceStoreInspection?> TryInspectStoppedStoreAsync(ServiceRegistration registration, CancellationToken cancellationToken = default) =>
            platform.TryInspectStoppedStoreAsync(registration, cancellationToken);
        public Task WriteStartupFailureAsync(ServiceStart start, ServiceStartupFailure failure, CancellationToken cancellationToken = default) =>
            platform.WriteStartupFailureAsync(start, failure, cancellationToken);
        public Task<IServiceOwner?> TryOwnAsync(ServiceStart start, CancellationToken cancellationToken = default) => platform.TryOwnAsync(start, cancellationToken);
        public Task WaitUntilStoppedAsync(string pluginData, CancellationToken cancellationToken = default) => platform.WaitUntilStoppedAsync(pluginData, cancellationToken);
    }

    private const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    internal static async Task<(int Exit, string Output)> RunAsync(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output + error);
    }
}
