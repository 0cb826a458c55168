using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Taldenix.LocalServices;
using Taldenix.Search.Client;
using Taldenix.Tests.LocalServices;
using Xunit;

namespace Taldenix.Tests.Search;

/// <summary>
/// The search service program and memory-import as built: memory-import's folder holds the search
/// package (service/) that SearchClientRuntime installs and starts, with inline PostgreSQL inside it.
/// </summary>
public sealed class SearchServiceProgramTests
{
    private static readonly string ImportFolder = Path.GetDirectoryName(Path.GetFullPath(Directory.GetFiles(
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "build", "memory-import", "bin"),
        "memory-import", SearchOption.AllDirectories).Single()))!;

    private static readonly string ServiceProgram = Path.Combine(ImportFolder, "service", "payload", "Taldenix.Search.Service");

    /// <summary>--write-store-schema writes the migrations the client checks a store against.</summary>
    [Fact]
    public async Task WritesTheStoreSchema()
    {
        using var scope = new ServiceScope();
        var schema = Path.Combine(scope.Root, "store-schema.json");
        Assert.Equal(0, (await RunAsync(ServiceProgram, "--write-store-schema", schema)).Exit);
        using var json = JsonDocument.Parse(await File.ReadAllBytesAsync(schema));
        Assert.Equal("postgresql", json.RootElement.GetProperty("provider").GetString());
        Assert.Equal(["20261104184750_MemoryStorePostgreSql", "20261104221023_SessionHistoryStart"],
            json.RootElement.GetProperty("migrations").EnumerateArray().Select(id => id.GetString()));
    }

    /// <summary>Anything but nine flag/value pairs, or a value that does not parse, exits 2 before a store is touched.</summary>
    [Theory]
    [InlineData("--family", "Search")]
    [InlineData("--family", "Search", "--store-id", "not-a-guid", "--layout-id", "l", "--runtime-path", "/r", "--store-path", "/s",
        "--package-cache-path", "/p", "--build-digest", "d", "--attempt-id", "8b5f3c1e-8a4e-4a57-9d5e-0c3c4c1b2a11", "--model-path", "/m")]
    public async Task SearchServiceRefusesABadArgumentList(params string[] arguments) =>
        Assert.Equal(2, (await RunAsync(ServiceProgram, arguments)).Exit);

    private static async Task<(int Exit, string Output)> RunAsync(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output + error);
    }
}
