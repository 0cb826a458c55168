/*
 * Builds a command on the given connection, attaches the transaction when one is passed, and runs
 * it either for its effect or for one converted value; both public methods get their command from
 * the private factory and dispose it once the call completes.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Taldenix.Tickets.Local;

/// <summary>Runs one SQL text on a connection, inside the transaction when one is given.</summary>
internal static class Sql
{
    public static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken)
    {
        await using var command = Command(connection, transaction, sql);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T> ScalarAsync<T>(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken)
    {
        await using var command = Command(connection, transaction, sql);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Conversion uses the invariant culture, so SQLite's Int64 result 3 is returned as int 3
        // when T is int; with no row or a NULL column there is nothing to convert, and a
        // value-type T fails.
        return (T)Convert.ChangeType(value!, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }
}
