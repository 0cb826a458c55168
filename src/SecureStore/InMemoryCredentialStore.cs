namespace SecureStore;

/// <summary>A credential store that lives only as long as the process.</summary>
/// <remarks>
/// Secrets are readable by this process and by nothing else, and are gone when it exits.
/// Use it for short-lived runs, development workers, and tests. A host that needs the
/// value to survive a restart should use one of the other stores.
/// </remarks>
public sealed class InMemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// Ordinal comparison keeps names case-sensitive, the same as the file store.
    /// </summary>
    private readonly Dictionary<string, string> _secrets = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    /// <inheritdoc />
    public ValueTask<string?> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        var key = Internal.CredentialName.Normalize(name);
        // The lock guards the dictionary because Dictionary is not safe for concurrent readers and
        // writers.
        using (_gate.EnterScope())
        {
            // The work is synchronous, so a completed ValueTask avoids allocating a Task; the
            // cancellation token is never observed.
            return ValueTask.FromResult(_secrets.TryGetValue(key, out var secret) ? secret : null);
        }
    }

    /// <inheritdoc />
    public ValueTask SetAsync(string name, string secret, CancellationToken cancellationToken = default)
    {
        var key = Internal.CredentialName.Normalize(name);
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);

        using (_gate.EnterScope())
        {
            _secrets[key] = secret;
        }

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        var key = Internal.CredentialName.Normalize(name);
        using (_gate.EnterScope())
        {
            // Removing a name that is not present is a no-op, not an error.
            _secrets.Remove(key);
        }

        return ValueTask.CompletedTask;
    }
}
