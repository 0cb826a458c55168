namespace SecureStore;

/// <summary>A named-secret store: each secret is a string kept under a normalized name.</summary>
public interface ICredentialStore
{
    /// <summary>Reads the secret stored under <paramref name="name"/>, or null when there is none.</summary>
    ValueTask<string?> GetAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>Stores <paramref name="secret"/> under <paramref name="name"/>, replacing any earlier value.</summary>
    ValueTask SetAsync(string name, string secret, CancellationToken cancellationToken = default);

    /// <summary>Removes the secret stored under <paramref name="name"/>; a missing name is not an error.</summary>
    ValueTask DeleteAsync(string name, CancellationToken cancellationToken = default);
}

/// <summary>Seals and opens secret bytes for a store that keeps them outside a platform keystore.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);

    byte[] Unprotect(byte[] ciphertext);
}

/// <summary>A secret could not be stored, read or opened.</summary>
public sealed class SecureStoreException : Exception
{
    public SecureStoreException(string message) : base(message) { }

    public SecureStoreException(string message, Exception innerException) : base(message, innerException) { }
}
