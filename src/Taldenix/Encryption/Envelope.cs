using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Taldenix.Encryption;

/// <summary>
/// Field encryption for stores whose rows mix encrypted and plaintext columns.
///
/// Layout of a sealed value:
///
///     magic "DSEV" · version · key version · store id (u16 length) · nonce(12) · ciphertext · tag(16)
///
/// The header is associated data rather than ciphertext: it names the envelope and the key, so
/// an integrity failure can say which key was asked for what, and so the store id is covered by
/// the tag — moving a sealed blob from one store to another fails authentication instead of
/// quietly decrypting under the wrong purpose.
/// </summary>
public static class Envelope
{
    private static readonly byte[] Magic = "DSEV"u8.ToArray();

    /// <summary>The envelope format this library writes and reads.</summary>
    public const byte FormatVersion = 1;

    /// <summary>A field is a name or token, never bulk data; this bounds decryption memory.</summary>
    public const int MaxPlaintextBytes = 64 * 1024 * 1024;

    private const int NonceLength = 12;
    private const int TagLength = 16;

    /// <summary>Whether a value is an envelope or ordinary UTF-8 text.</summary>
    public static bool IsSealed(ReadOnlySpan<byte> data) => data.StartsWith(Magic);

    /// <summary>
    /// Seals plaintext under the store key. The result begins with the magic, so IsSealed can tell
    /// it apart from plain text held in the same column.
    /// </summary>
    public static byte[] Seal(StoreKey key, string assetName, ReadOnlySpan<byte> plaintext)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrEmpty(assetName);
        if (plaintext.Length > MaxPlaintextBytes)
        {
            throw new EncryptionException(
                EncryptionFailure.TooLarge,
                $"Asset '{assetName}' in store '{key.StoreId}' is larger than the {MaxPlaintextBytes} byte envelope limit.");
        }

        var storeId = Encoding.UTF8.GetBytes(key.StoreId);
        if (storeId.Length > ushort.MaxValue)
        {
            throw new ArgumentException("The store id is too long for an envelope.", nameof(key));
        }

        // Magic, format byte, four-byte key version, two-byte id length, the id itself, then the
        // nonce. For a five-byte store id that is 4 + 1 + 4 + 2 + 5 + 12 = 28 bytes.
        var headerLength = Magic.Length + 1 + 4 + 2 + storeId.Length + NonceLength;
        // One buffer holds header, ciphertext and tag, so the ciphertext is written in place.
        // AES-GCM ciphertext is the same length as the plaintext.
        var sealedValue = new byte[headerLength + plaintext.Length + TagLength];
        var header = sealedValue.AsSpan(0, headerLength);

        Magic.CopyTo(header);
        var i = Magic.Length;
        header[i++] = FormatVersion;
        BinaryPrimitives.WriteInt32LittleEndian(header[i..], key.KeyVersion);
        i += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(header[i..], (ushort)storeId.Length);
        i += 2;
        storeId.CopyTo(header[i..]);
        i += storeId.Length;
        // A fresh random nonce per seal. It is stored in the header, so Open reads it back from
        // there rather than deriving it.
        RandomNumberGenerator.Fill(header.Slice(i, NonceLength));

        // Binding the asset name into the associated data means a blob copied to another field
        // name of the same store fails authentication.
        var associatedData = AssociatedData(header, assetName);
        using var aes = new AesGcm(key.Bytes, TagLength);
        aes.Encrypt(
            header.Slice(i, NonceLength),
            plaintext,
            sealedValue.AsSpan(headerLength, plaintext.Length),
            sealedValue.AsSpan(headerLength + plaintext.Length, TagLength),
            associatedData);

        return sealedValue;
    }

    /// <summary>
    /// Reverses Seal. Cheap header checks run before any decryption, and each one maps to a
    /// distinct EncryptionFailure so the caller can tell format, store, key version and tampering
    /// apart.
    /// </summary>
    public static byte[] Open(StoreKey key, string assetName, ReadOnlySpan<byte> sealedData)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrEmpty(assetName);

        // The smallest possible envelope: a header with an empty store id and an empty ciphertext.
        // Anything shorter cannot hold a nonce and a tag.
        var fixedHeader = Magic.Length + 1 + 4 + 2 + NonceLength + TagLength;
        if (sealedData.Length < fixedHeader || !IsSealed(sealedData))
        {
            throw Failure(EncryptionFailure.UnsupportedFormat, key, assetName, "is not an encrypted envelope");
        }

        var i = Magic.Length;
        if (sealedData[i++] != FormatVersion)
        {
            throw Failure(EncryptionFailure.UnsupportedFormat, key, assetName, "uses an envelope format this library does not read");
        }

        var keyVersion = BinaryPrimitives.ReadInt32LittleEndian(sealedData[i..]);
        i += 4;
        var storeIdLength = BinaryPrimitives.ReadUInt16LittleEndian(sealedData[i..]);
        i += 2;
        // The length prefix is read from untrusted bytes, so it is checked against what is really
        // there before the id is sliced out.
        if (sealedData.Length < fixedHeader + storeIdLength)
        {
            throw Failure(EncryptionFailure.Tampered, key, assetName, "is truncated");
        }

        var storeId = Encoding.UTF8.GetString(sealedData.Slice(i, storeIdLength));
        i += storeIdLength;
        if (!string.Equals(storeId, key.StoreId, StringComparison.Ordinal))
        {
            // The store id is authenticated, so this is tampering with the row, not a key mix-up.
            // It stays distinct from KeyRejected so a caller does not go looking for the store's key.
            throw Failure(EncryptionFailure.Tampered, key, assetName, "belongs to another store");
        }

        // The version check comes after the store check, so a blob from another store is reported
        // as tampering and never as a key-version request.
        if (keyVersion != key.KeyVersion)
        {
            throw Failure(EncryptionFailure.KeyRejected, key, assetName, $"was sealed under key version {keyVersion}");
        }

        // The header passed as associated data ends after the nonce, exactly as Seal built it.
        var header = sealedData[..(i + NonceLength)];
        var ciphertextStart = header.Length;
        var ciphertextLength = sealedData.Length - ciphertextStart - TagLength;
        // Checked before allocation, so a large blob cannot force a large buffer. The length is
        // already non-negative because of the size checks above.
        if (ciphertextLength > MaxPlaintextBytes)
        {
            throw Failure(EncryptionFailure.TooLarge, key, assetName, "is larger than the envelope limit");
        }

        var plaintext = new byte[ciphertextLength];
        try
        {
            using var aes = new AesGcm(key.Bytes, TagLength);
            aes.Decrypt(
                header[i..],
                sealedData.Slice(ciphertextStart, ciphertextLength),
                sealedData.Slice(ciphertextStart + ciphertextLength, TagLength),
                plaintext,
                AssociatedData(header, assetName));
        }
        catch (AuthenticationTagMismatchException inner)
        {
            // A wrong key and a corrupted blob are indistinguishable to AES-GCM, so neither are we.
            CryptographicOperations.ZeroMemory(plaintext);
            throw Failure(EncryptionFailure.Tampered, key, assetName, "failed authentication: it was altered, moved from another name, or sealed with another key", inner);
        }

        return plaintext;
    }

    /// <summary>
    /// Associated data is the full header followed by a length-prefixed UTF-8 asset name. Seal and
    /// Open must build it identically.
    /// </summary>
    private static byte[] AssociatedData(ReadOnlySpan<byte> header, string assetName)
    {
        var name = Encoding.UTF8.GetBytes(assetName);
        var data = new byte[header.Length + 4 + name.Length];
        header.CopyTo(data);

        // Length-prefix the name so no (header, name) pair can collide with another.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(header.Length), (uint)name.Length);
        name.CopyTo(data, header.Length + 4);
        return data;
    }

    private static EncryptionException Failure(
        EncryptionFailure failure,
        StoreKey key,
        string assetName,
        string reason,
        Exception? inner = null) =>
        new(failure, $"Asset '{assetName}' in store '{key.StoreId}' {reason}.", inner);
}
