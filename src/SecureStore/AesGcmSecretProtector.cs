using System.Security.Cryptography;

namespace SecureStore;

/// <summary>Protects a secret with AES-GCM. The nonce and tag travel with the ciphertext.</summary>
/// <remarks>
/// Choose an AES key size: 16 bytes for AES-128, 24 for AES-192, 32 for AES-256.
/// The output is nonce + tag + ciphertext.
/// </remarks>
public sealed class AesGcmSecretProtector : ISecretProtector, IDisposable
{
    private const int NonceLength = 12;
    private const int TagLength = 16;

    private readonly AesGcm _cipher;

    /// <summary>Creates a protector. The caller owns the key and supplies it at startup.</summary>
    public AesGcmSecretProtector(ReadOnlySpan<byte> key)
    {
        // Only the three AES key lengths are accepted; the tag size is fixed at 16 bytes for every
        // key.
        _cipher = key.Length switch
        {
            16 or 24 or 32 => new AesGcm(key, TagLength),
            _ => throw new ArgumentException("An AES key must be 16, 24, or 32 bytes.", nameof(key)),
        };
    }

    /// <inheritdoc />
    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        // Layout is nonce (12) + tag (16) + ciphertext; a 10-byte secret yields 38 bytes, and an
        // empty secret still yields 28.
        var result = new byte[NonceLength + TagLength + plaintext.Length];
        var nonce = result.AsSpan(0, NonceLength);
        var tag = result.AsSpan(NonceLength, TagLength);
        var ciphertext = result.AsSpan(NonceLength + TagLength);

        // Each call draws a fresh random nonce, because reusing a nonce under one key breaks GCM's
        // confidentiality and integrity.
        RandomNumberGenerator.Fill(nonce);
        _cipher.Encrypt(nonce, plaintext, ciphertext, tag);
        return result;
    }

    /// <inheritdoc />
    public byte[] Unprotect(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        // Anything shorter than 28 bytes cannot hold a nonce and tag, so it is rejected before
        // slicing.
        if (ciphertext.Length < NonceLength + TagLength)
        {
            throw new SecureStoreException("The stored secret is truncated.");
        }

        var nonce = ciphertext.AsSpan(0, NonceLength);
        var tag = ciphertext.AsSpan(NonceLength, TagLength);
        var encrypted = ciphertext.AsSpan(NonceLength + TagLength);

        var plaintext = new byte[encrypted.Length];
        try
        {
            // Decrypt checks the tag before the plaintext is returned, so a failed check never
            // hands back unauthenticated bytes.
            _cipher.Decrypt(nonce, encrypted, tag, plaintext);
            return plaintext;
        }
        catch (AuthenticationTagMismatchException ex)
        {
            // A bad tag means forgery, tampering, or the wrong key.
            CryptographicOperations.ZeroMemory(plaintext);
            throw new SecureStoreException(
                "The stored secret failed its authentication check. The file is damaged, or it was written under a different key.",
                ex);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _cipher.Dispose();
    }
}
