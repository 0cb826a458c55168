/*
 * Round-trips a session through SessionExportFormat. Rows written into one SQLite store are
 * exported to a memory stream and read back into a second, freshly upgraded store, and then a
 * tampered copy of the export must be rejected. Contexts gives each store a DbContext factory
 * without connection pooling, and StoreAsync creates the schema. Rows streams one table's rows for
 * the writer and is picked by reflection for whichever row type the writer asks for.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Sessions;

public sealed class SessionExportTests : IDisposable
{
    /// <summary>
    /// Both database files are created in this folder, and Dispose clears the SQLite pools first so
    /// no open handle blocks the recursive delete.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("session-export-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, recursive: true);
    }

    private sealed class Contexts(string path) : IDbContextFactory<AgentDbContext>
    {
        /// <summary>
        /// With Pooling=False, every context opens its own connection, which closes along with that
        /// context.
        /// </summary>
        public AgentDbContext CreateDbContext() =>
            new(new DbContextOptionsBuilder<AgentDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options);
    }

    private async Task<Contexts> StoreAsync(string name)
    {
        var contexts = new Contexts(Path.Combine(folder, name));
        // Upgrading an empty file creates the schema, so source and target start with the same
        // tables.
        await new SessionSchema(contexts, new LoggerConfiguration().CreateLogger()).UpgradeAsync(CancellationToken.None);
        return contexts;
    }

    /// <summary>
    /// Streams the rows without tracking them, so reading for the export does not fill the
    /// context's change tracker.
    /// </summary>
    private static async IAsyncEnumerable<object> Rows<TRow>(AgentDbContext context) where TRow : class
    {
        await foreach (var row in context.Set<TRow>().AsNoTracking().AsAsyncEnumerable())
            yield return row;
    }

    [Fact]
    public async Task ExportedSessionImportsBackIntoANewStore()
    {
        var source = await StoreAsync("source.sqlite3");
        var project = Guid.NewGuid();
        var session = Guid.NewGuid();
        await using (var context = source.CreateDbContext())
        {
            var model = new ModelSelection(new ModelRoute("local", "openai", "gpt-test"));
            context.Add(new ProjectRow { Id = project, WorkingDirectory = "/work/project", DefaultModel = model });
            // A fork starts in Attention and a session may run with full access: members the
            // SDK's enumerations hold beyond the format's first lists.
            context.Add(new SessionRow
            {
                Id = session, ProjectId = project, Title = "Fixing the parser", Focus = "parser",
                Created = new DateTimeOffset(638000000000000001, TimeSpan.Zero), Updated = DateTimeOffset.UnixEpoch,
                Status = SessionStatus.Attention, Mode = PermissionMode.FullAccess, Model = model,
            });
            await context.SaveChangesAsync();
        }

        using var export = new MemoryStream();
        await using (var context = source.CreateDbContext())
        {
            // WriteAsync asks for rows by Type at run time, so the generic Rows method is closed
            // over that type by reflection and invoked with this context.
            var rowsOf = typeof(SessionExportTests).GetMethod(nameof(Rows), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
            await SessionExportFormat.WriteAsync(export, new CoreDataStoreState(folder, "r1"), DateTimeOffset.UnixEpoch,
                (type, _) => (IAsyncEnumerable<object>)rowsOf.MakeGenericMethod(type).Invoke(null, [context])!,
                new InferencePayloadCodec());
        }

        var target = await StoreAsync("target.sqlite3");
        // Rewinds the export so ReadAsync reads it from its first byte.
        export.Position = 0;
        await using (var context = target.CreateDbContext())
        {
            // Each row read is added to the target context, and the returned counts are keyed by
            // table name: one project and one session here.
            var counts = await SessionExportFormat.ReadAsync(export, (row, _) => { context.Add(row); return ValueTask.CompletedTask; }, requirePlainText: false);
            await context.SaveChangesAsync();
            Assert.Equal(1, counts["projects"]);
            Assert.Equal(1, counts["sessions"]);
        }
        await using (var context = target.CreateDbContext())
        {
            // A fresh context reads what was saved to the file, not the importing context's
            // tracked rows.
            var imported = await context.Set<SessionRow>().SingleAsync();
            Assert.Equal((session, project, "Fixing the parser", SessionStatus.Attention, PermissionMode.FullAccess),
                (imported.Id, imported.ProjectId, imported.Title, imported.Status, imported.Mode));
            // The tick count's last digit is nonzero, so this shows the timestamp survives export
            // and import to the full tick.
            Assert.Equal(638000000000000001, imported.Created.UtcTicks);
            Assert.Equal("gpt-test", imported.Model.Route.ModelId);
        }

        // A name outside the enumeration (or numeric text) fails the import rather than guessing.
        var text = System.Text.Encoding.UTF8.GetString(export.ToArray()).Replace("\"FullAccess\"", "\"3\"");
        // The enum name replaced by numeric text must raise InvalidDataException. The callback
        // discards every row, because only the failure matters here.
        await Assert.ThrowsAsync<InvalidDataException>(() => SessionExportFormat.ReadAsync(
            new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), (_, _) => ValueTask.CompletedTask, requirePlainText: false));
    }
}
