/*
 * Looks up an LLM connection by id and returns it only when the id is non-blank, the source finds
 * it, and it carries a non-blank concurrency version. Any other case throws, an argument error for
 * the id and invalid-operation errors for the rest.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LlmConnectionResolver
{
    public static async Task<LlmConnection> ResolveAsync(ILlmConnectionSource connections, string connectionId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connections);
        if (string.IsNullOrWhiteSpace(connectionId))
            throw new ArgumentException("A connection id is required.", nameof(connectionId));
        var connection = await connections.GetConnectionAsync(connectionId, cancellationToken);
        if (connection is null)
            throw new InvalidOperationException($"No LLM connection found for '{connectionId}'.");
        if (string.IsNullOrWhiteSpace(connection.Version))
            throw new InvalidOperationException($"LLM connection '{connectionId}' did not supply a concurrency version.");
        return connection;
    }
}
