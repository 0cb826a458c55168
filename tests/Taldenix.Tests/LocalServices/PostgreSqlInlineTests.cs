using System.Diagnostics;
using Npgsql;
using Taldenix.PostgreSQL.Inline;
using Xunit;

namespace Taldenix.Tests.LocalServices;

public sealed class PostgreSqlInlineTests
{
    /// <summary>The PostgreSQL service is installed beside the library, launched, queried through its address, and stopped.</summary>
    [Fact]
    public async Task StartsTheServiceAnswersQueriesAndStops()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(StartsTheServiceAnswersQueriesAndStops))) return;
        using var scope = new ServiceScope();
        var data = Path.Combine(scope.Root, "data");
        await using var instance = await PostgreSqlInline.StartAsync(data);
        Assert.Equal(PostgreSqlState.Ready, instance.Status.State);
        await using (var connection = new NpgsqlConnection(instance.Status.ConnectionString))
        {
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand("CREATE EXTENSION IF NOT EXISTS pg_trgm; SELECT similarity('memory', 'memories') > 0.3", connection);
            Assert.True((bool)(await command.ExecuteScalarAsync())!);
        }
        await instance.StopAsync();
        Assert.Equal(PostgreSqlState.Stopped, instance.Status.State);
        await Assert.ThrowsAsync<ArgumentException>(() => PostgreSqlInline.StartAsync("relative/data"));
    }
}

/// <summary>
/// A private temporary root, with XDG_RUNTIME_DIR pointed at a private folder of its own when the session has none.
/// The variable is process-wide and the unprivileged reruns inherit it, so that folder outlives every scope: a scope
/// that deleted it would take the PostgreSQL sockets of services that tests running beside it still use.
/// </summary>
internal sealed class ServiceScope : IDisposable
{
    public ServiceScope()
    {
        Root = Directory.CreateTempSubdirectory("taldenix-svc-").FullName;
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")))
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory("taldenix-run-").FullName);
    }

    public string Root { get; }

    /// <summary>
    /// PostgreSQL refuses to run as root: as root, the named test runs again in a user namespace
    /// that maps this user to an unprivileged id, and its result stands for this run.
    /// </summary>
    public static async Task<bool> RanUnprivilegedAsync(string test)
    {
        if (!Environment.IsPrivilegedProcess) return false;
        var start = new ProcessStartInfo("unshare",
            ["--user", "--map-user=1000", "--map-group=1000", "--", "dotnet", "test", typeof(ServiceScope).Assembly.Location,
             "--filter", "FullyQualifiedName~" + test])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, await output + error);
        Assert.Contains("Passed!", await output);
        return true;
    }

    public void Dispose()
    {
        // The package cache seals its builds read-only, so owner write access comes back first.
        foreach (var entry in new DirectoryInfo(Root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
            if (entry.LinkTarget is null) entry.UnixFileMode |= UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

public sealed class ServiceProgramTests
{
    /// <summary>The PostgreSQL service program refuses any argument list but its eight name/value pairs, and a family of another service, with exit 2.</summary>
    [Theory]
    [InlineData("--family", "PostgreSql")]
    [InlineData("--family", "Memory", "--store-id", "8b5f3c1e-8a4e-4a57-9d5e-0c3c4c1b2a10", "--layout-id", "l", "--runtime-path", "/r",
        "--store-path", "/s", "--package-cache-path", "/p", "--build-digest", "d", "--attempt-id", "8b5f3c1e-8a4e-4a57-9d5e-0c3c4c1b2a11")]
    [InlineData("--family", "PostgreSql", "--store-id", "not-a-guid", "--layout-id", "l", "--runtime-path", "/r",
        "--store-path", "/s", "--package-cache-path", "/p", "--build-digest", "d", "--attempt-id", "8b5f3c1e-8a4e-4a57-9d5e-0c3c4c1b2a11")]
    public async Task PostgreSqlServiceRefusesABadArgumentList(params string[] arguments)
    {
        var program = Path.Combine(AppContext.BaseDirectory, "postgresql", "service", "payload", "Taldenix.PostgreSQL.Service");
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal(2, process.ExitCode);
    }

    /// <summary>memory-import refuses a missing, repeated or blank option with exit 2, before it touches any store.</summary>
    [Theory]
    [InlineData("--plugin-data", "/tmp/x")]
    [InlineData("--plugin-data", "/tmp/x", "--model-files", "/tmp/m", "--owner-plugin", "p", "--owner-version", "1", "--owner-version", "2")]
    [InlineData("--plugin-data", "/tmp/x", "--model-files", "/tmp/m", "--owner-plugin", "p", "--owner-version", "1", "--owner-fingerprint", " ")]
    public async Task MemoryImportRefusesABadArgumentList(params string[] arguments)
    {
        var program = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "build", "memory-import", "bin"),
            "memory-import", SearchOption.AllDirectories).Single();
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        Assert.Contains("invalid arguments", await process.StandardError.ReadToEndAsync());
        await process.WaitForExitAsync();
        Assert.Equal(2, process.ExitCode);
    }
}
