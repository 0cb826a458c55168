using System.Security.Cryptography;

namespace Taldenix.Encryption;

/// <summary>
/// The 32-byte key for one store, with its version.
/// 
/// <para>It is either derived from the vault root (<see cref="VaultKey.DeriveStoreKey"/>)
/// or supplied directly through <see cref="FromBytes"/>.</para>
/// </summary>
public sealed class StoreKey : IDisposable
{
    public const int Length = 32;

    private readonly byte[] key;
    private bool disposed;

    private StoreKey(string storeId, int keyVersion, byte[] key)
    {
        StoreId = storeId;
        KeyVersion = keyVersion;
        this.key = key;
    }

    public string StoreId { get; }

    public int KeyVersion { get; }

    /// <summary>Copies <paramref name="key"/> -- the caller may wipe its own buffer at once.</summary>
    public static StoreKey FromBytes(string storeId, int keyVersion, ReadOnlySpan<byte> key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        if (keyVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keyVersion), "A key version is positive.");
        }

        if (key.Length != Length)
        {
            throw new ArgumentException($"A store key is {Length} bytes.", nameof(key));
        }

        // ToArray copies the input, so this instance never holds the caller's span.
        return new StoreKey(storeId, keyVersion, key.ToArray());
    }

    /// <summary>The 32 key bytes, copied out.</summary>
    public void CopyTo(Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        if (destination.Length < Length)
        {
            throw new ArgumentException($"The destination must hold {Length} bytes.", nameof(destination));
        }

        key.CopyTo(destination);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before wiping, so a repeated Dispose is a no-op and CopyTo and Bytes throw
        // afterwards.
        disposed = true;
        CryptographicOperations.ZeroMemory(key);
    }

    /// <summary>
    /// The span points at the internal array, not at a copy. Dispose zeroes those same bytes.
    /// </summary>
    internal ReadOnlySpan<byte> Bytes
    {
        get
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return key;
        }
    }
}
