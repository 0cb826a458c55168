/*
 * Contract for sealing bytes to a recipient public key and opening them with a RelayKeyPair.
 */
using System;

namespace Taldenix.Encryption.Relay;

public interface IRelayCipher
{
    RelayKeyPair CreateKeyPair();
    byte[] Seal(ReadOnlySpan<byte> recipientPublicKey, ReadOnlySpan<byte> plaintext);
    byte[] Open(RelayKeyPair keyPair, ReadOnlySpan<byte> sealedMessage);
}
