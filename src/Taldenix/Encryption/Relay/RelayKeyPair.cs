/*
 * Holds the given public and private key arrays without copying them; Dispose zeroes the private
 * array in place, so PrivateKey reads as zeros afterwards.
 */
using System;
using System.Security.Cryptography;

namespace Taldenix.Encryption.Relay;

public sealed class RelayKeyPair : IDisposable
{
    private readonly byte[] _privateKey;

    public RelayKeyPair(byte[] publicKey, byte[] privateKey)
    {
        _privateKey = privateKey;
        PublicKey = publicKey;
    }

    public ReadOnlyMemory<byte> PublicKey { get; }
    public ReadOnlyMemory<byte> PrivateKey => _privateKey;

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_privateKey);
    }
}
