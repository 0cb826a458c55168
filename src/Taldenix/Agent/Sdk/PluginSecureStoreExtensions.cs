/*
 * Converts secure-store entries between strings and UTF-8 bytes, zeroing each plaintext byte
 * buffer once the store call or decode finishes.
 */
using System.Security.Cryptography;
using System.Text;

namespace Taldenix.Agent.Sdk;

/// <summary>UTF-8 access to a sealed host secure-store entry.</summary>
public static class PluginSecureStoreExtensions
{
    /// <summary>
    /// No byte-order mark is emitted, and invalid bytes throw instead of decoding to replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>Reads and decrypts one application-scoped entry as strict UTF-8.</summary>
    public static async ValueTask<string?> ReadStringAsync(this IPluginSecureStore store, string key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        var value = await store.ReadAsync(key, cancellationToken).ConfigureAwait(false);
        if (value is null) return null;
        // The finally wipes the store's array even if decoding throws; the returned string itself
        // stays in memory.
        try { return Utf8.GetString(value); }
        finally { CryptographicOperations.ZeroMemory(value); }
    }

    /// <summary>Encrypts and stores one application-scoped UTF-8 entry.</summary>
    public static async ValueTask SaveStringAsync(this IPluginSecureStore store, string key, string value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(value);
        // Checked before encoding, so a cancelled call never creates a plaintext buffer.
        cancellationToken.ThrowIfCancellationRequested();
        byte[] bytes = Utf8.GetBytes(value);
        // Zeroed after SaveAsync completes or fails, so the store must have finished with the
        // array by then.
        try { await store.SaveAsync(key, bytes, cancellationToken).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
