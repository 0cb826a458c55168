/*
 * Encrypts a message to a recipient's P-256 public key and decrypts it with the matching key pair.
 * Seal makes a fresh ephemeral key and agrees a raw ECDH secret with the recipient. DeriveKey
 * turns that secret into an AES-GCM key with HKDF-SHA256, bound to both public keys. Open parses
 * the envelope and repeats the derivation from the private side, and secrets and keys are zeroed
 * after use.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Taldenix.Encryption.Relay;

public sealed class EcdhP256RelayCipher : IRelayCipher
{
    /// <summary>
    /// Leads the HKDF info, separating these keys from other HKDF uses of the same secret.
    /// </summary>
    private static readonly byte[] InfoPrefix = Encoding.ASCII.GetBytes("taldenix-relay");
    private const int LengthPrefixBytes = 2;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int KeyBytes = 32;

    public RelayKeyPair CreateKeyPair()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new RelayKeyPair(ecdh.ExportSubjectPublicKeyInfo(), ecdh.ExportPkcs8PrivateKey());
    }

    public byte[] Seal(ReadOnlySpan<byte> recipientPublicKey, ReadOnlySpan<byte> plaintext)
    {
        // Created without a curve; importing the SubjectPublicKeyInfo takes the curve from the key
        // itself.
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(recipientPublicKey, out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] ephemeralPublicKey = ephemeral.ExportSubjectPublicKeyInfo();

        byte[] secret = ephemeral.DeriveRawSecretAgreement(recipient.PublicKey);
        byte[] key = DeriveKey(secret, recipientPublicKey, ephemeralPublicKey);
        CryptographicOperations.ZeroMemory(secret);

        // Layout is a 2-byte length, the ephemeral key, the nonce, the ciphertext and the tag; a
        // 91-byte P-256 key and a 5-byte plaintext give 2+91+12+5+16 = 126 bytes.
        byte[] envelope = new byte[LengthPrefixBytes + ephemeralPublicKey.Length + NonceBytes + plaintext.Length + TagBytes];
        var span = envelope.AsSpan();
        // The checked cast throws instead of writing a wrapped length if the key exceeded 65535
        // bytes.
        BinaryPrimitives.WriteUInt16BigEndian(span, checked((ushort)ephemeralPublicKey.Length));
        ephemeralPublicKey.CopyTo(span[LengthPrefixBytes..]);
        var nonce = span.Slice(LengthPrefixBytes + ephemeralPublicKey.Length, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        var cipherText = span.Slice(LengthPrefixBytes + ephemeralPublicKey.Length + NonceBytes, plaintext.Length);
        var tag = span[^TagBytes..];

        using (var aes = new AesGcm(key, TagBytes))
            aes.Encrypt(nonce, plaintext, cipherText, tag);

        CryptographicOperations.ZeroMemory(key);
        return envelope;
    }

    public byte[] Open(RelayKeyPair keyPair, ReadOnlySpan<byte> sealedMessage)
    {
        ArgumentNullException.ThrowIfNull(keyPair);
        if (sealedMessage.Length < LengthPrefixBytes)
            throw new CryptographicException("The sealed message is too short.");

        // The length prefix locates every later field, and the minimum check keeps the slices
        // below in range and guarantees a full tag, so an empty ciphertext is allowed.
        int ephemeralLength = BinaryPrimitives.ReadUInt16BigEndian(sealedMessage);
        int minimumLength = LengthPrefixBytes + ephemeralLength + NonceBytes + TagBytes;
        if (sealedMessage.Length < minimumLength)
            throw new CryptographicException("The sealed message is too short.");

        var ephemeralPublicKey = sealedMessage.Slice(LengthPrefixBytes, ephemeralLength);
        var nonce = sealedMessage.Slice(LengthPrefixBytes + ephemeralLength, NonceBytes);
        var encryptedPayload = sealedMessage[(LengthPrefixBytes + ephemeralLength + NonceBytes)..];
        var cipherText = encryptedPayload[..^TagBytes];
        var tag = encryptedPayload[^TagBytes..];

        using var recipient = ECDiffieHellman.Create();
        recipient.ImportPkcs8PrivateKey(keyPair.PrivateKey.Span, out _);
        using var ephemeral = ECDiffieHellman.Create();
        ephemeral.ImportSubjectPublicKeyInfo(ephemeralPublicKey, out _);
        byte[] secret = recipient.DeriveRawSecretAgreement(ephemeral.PublicKey);
        // The info must match Seal's, so keyPair.PublicKey must be the exact bytes the sender
        // sealed to, or authentication fails.
        byte[] key = DeriveKey(secret, keyPair.PublicKey.Span, ephemeralPublicKey);
        CryptographicOperations.ZeroMemory(secret);

        var plaintext = new byte[cipherText.Length];
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            aes.Decrypt(nonce, cipherText, tag, plaintext);
            return plaintext;
        }
        catch
        {
            // Decrypt throws on a tag mismatch, and the buffer is wiped before rethrowing.
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] DeriveKey(byte[] secret, ReadOnlySpan<byte> recipientPublicKey, ReadOnlySpan<byte> ephemeralPublicKey)
    {
        var info = new byte[InfoPrefix.Length + recipientPublicKey.Length + ephemeralPublicKey.Length];
        InfoPrefix.CopyTo(info, 0);
        recipientPublicKey.CopyTo(info.AsSpan(InfoPrefix.Length));
        ephemeralPublicKey.CopyTo(info.AsSpan(InfoPrefix.Length + recipientPublicKey.Length));
        // Uses an empty salt, and the 32-byte output serves as an AES-256 key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, KeyBytes, [], info);
    }
}
