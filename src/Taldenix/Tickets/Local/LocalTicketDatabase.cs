using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Taldenix.Tickets.Local;

internal sealed class LocalTicketDatabase
{
    public const int SchemaVersion = 1;
    private const string Schema = """
CREATE TABLE project_keys (key TEXT PRIMARY KEY, next_number INTEGER NOT NULL, created TEXT NOT NULL);
CREATE TABLE tickets (
  id INTEGER PRIMARY KEY, key TEXT NOT NULL UNIQUE, project_key TEXT NOT NULL REFERENCES project_keys(key),
  number INTEGER NOT NULL, type TEXT NOT NULL, summary TEXT NOT NULL, description TEXT NOT NULL,
  status TEXT NOT NULL, parent_id INTEGER REFERENCES tickets(id), created TEXT NOT NULL, updated TEXT NOT NULL,
  UNIQUE (project_key, number));
CREATE TABLE labels (ticket_id INTEGER NOT NULL REFERENCES tickets(id), label TEXT NOT NULL, PRIMARY KEY (ticket_id, label));
CREATE TABLE checklist (ticket_id INTEGER NOT NULL REFERENCES tickets(id), position INTEGER NOT NULL, text TEXT NOT NULL,
  done INTEGER NOT NULL, PRIMARY KEY (ticket_id, position));
CREATE TABLE links (from_id INTEGER NOT NULL REFERENCES tickets(id), type TEXT NOT NULL, to_id INTEGER NOT NULL REFERENCES tickets(id),
  created TEXT NOT NULL, PRIMARY KEY (from_id, type, to_id));
CREATE TABLE comments (id INTEGER PRIMARY KEY, ticket_id INTEGER NOT NULL REFERENCES tickets(id), author TEXT NOT NULL,
  body TEXT NOT NULL, reply_to INTEGER REFERENCES comments(id), created TEXT NOT NULL, updated TEXT NOT NULL);
CREATE TABLE attachments (id TEXT PRIMARY KEY, ticket_id INTEGER NOT NULL REFERENCES tickets(id), file_name TEXT NOT NULL,
  size INTEGER NOT NULL, media_type TEXT NOT NULL, sha256 TEXT NOT NULL, created TEXT NOT NULL);
PRAGMA user_version = 1;
""";
    private readonly string connectionString;

    public LocalTicketDatabase(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The path is resolved against the current directory once, so FilePath and error messages
        // show an absolute path.
        FilePath = System.IO.Path.GetFullPath(path);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Pooling = false
        }.ToString();
    }

    public string FilePath { get; }

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // busy_timeout and foreign_keys apply only to this connection, so every open sets them
            // again. The connection waits up to 5000 ms on a locked file, enforces the schema's
            // REFERENCES clauses and uses write-ahead logging.
            await Sql.ExecuteAsync(connection, null, "PRAGMA busy_timeout = 5000; PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;", cancellationToken).ConfigureAwait(false);
            await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // A connection that failed during setup is disposed so the caller never gets a
            // half-prepared one, and the original exception is rethrown.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var version = await Sql.ScalarAsync<long>(connection, null, "PRAGMA user_version;", cancellationToken).ConfigureAwait(false);
        if (version == 0)
        {
            // deferred: false takes the write lock at the start, so two connections opening a new
            // file cannot both run the schema.
            await using var transaction = connection.BeginTransaction(deferred: false);
            // The version is read again under the lock, because another connection may have
            // created the schema after the first read. In that case the transaction is disposed
            // uncommitted and the check below runs.
            version = await Sql.ScalarAsync<long>(connection, transaction, "PRAGMA user_version;", cancellationToken).ConfigureAwait(false);
            if (version == 0)
            {
                await Sql.ExecuteAsync(connection, transaction, Schema, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
        }
        // This check is reached for an existing file. For example, user_version 2 throws, as does
        // any non-zero value other than 1.
        if (version != SchemaVersion)
            throw new TicketProviderException(TicketFailureKind.Configuration, "open", $"The ticket database {FilePath} has schema version {version}, and this provider reads version {SchemaVersion}.");
    }
}
