/*
 * Covers three secret-handling pieces: a credential store that seals values into one file with
 * AES-GCM, vault-derived store keys that seal and open named envelopes, and the recovery key file.
 * Each test writes with one instance and reads with another built from the same key bytes. It then
 * shows that a different key, name or store, a flipped byte, or a swapped key field is refused.
 */
using System.Security.Cryptography;
using System.Text;
using SecureStore;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Encryption;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class SecureStoreTests
{
    [Fact]
    public async Task FileStoreKeepsASealedSecretAcrossInstancesAndRefusesAnotherKey()
    {
        string folder = Directory.CreateTempSubdirectory("taldenix-creds-").FullName;
        try
        {
            string file = Path.Combine(folder, "store", "credentials");
            // A 32-byte random key, the AES-256 size; the same array is reused to reopen the
            // store.
            byte[] key = RandomNumberGenerator.GetBytes(32);
            // The first store is disposed before the file is read or reopened by the other
            // instances.
            using (var store = new EncryptedFileCredentialStore(new AesGcmSecretProtector(key), file))
            {
                await store.SetAsync("broker:refresh", "token-1");
                await store.SetAsync("other", "x");
                await store.DeleteAsync("other");
            }

            // The plaintext token must not appear anywhere in the file's text.
            Assert.DoesNotContain("token-1", File.ReadAllText(file));
            using (var reopened = new EncryptedFileCredentialStore(new AesGcmSecretProtector(key), file))
            {
                Assert.Equal("token-1", await reopened.GetAsync("broker:refresh"));
                // The deleted entry reads back as null, not as its old value.
                Assert.Null(await reopened.GetAsync("other"));
            }

            // A store with a fresh random key can open the file but cannot decrypt it, so the read
            // throws SecureStoreException instead of returning null.
            using var foreign = new EncryptedFileCredentialStore(new AesGcmSecretProtector(RandomNumberGenerator.GetBytes(32)), file);
            await Assert.ThrowsAsync<SecureStoreException>(async () => await foreign.GetAsync("broker:refresh"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void VaultStoreKeySealsAnAssetThatOnlyTheSameDerivationOpens()
    {
        // The raw root bytes are kept so that a second VaultKey can be rebuilt from them below.
        byte[] root = RandomNumberGenerator.GetBytes(VaultKey.Length);
        using VaultKey vault = VaultKey.FromBytes(root);
        using StoreKey key = vault.DeriveStoreKey("agent", StoreKind.Asset, "store-1");
        // The name given to Seal must be given again to Open; the open under another name below
        // shows that the name is bound to the sealed bytes.
        byte[] sealedBytes = Envelope.Seal(key, "notes.json", Encoding.UTF8.GetBytes("secret text"));

        Assert.True(Envelope.IsSealed(sealedBytes));
        using (VaultKey again = VaultKey.FromBytes(root))
        using (StoreKey same = again.DeriveStoreKey("agent", StoreKind.Asset, "store-1"))
        {
            Assert.Equal("secret text", Encoding.UTF8.GetString(Envelope.Open(same, "notes.json", sealedBytes)));
        }

        // Opening under the wrong name fails with the same Tampered reason as altered bytes.
        Assert.Equal(EncryptionFailure.Tampered, Assert.Throws<EncryptionException>(() => Envelope.Open(key, "other.json", sealedBytes)).Failure);
        using StoreKey otherStore = vault.DeriveStoreKey("agent", StoreKind.Asset, "store-2");
        Assert.Throws<EncryptionException>(() => Envelope.Open(otherStore, "notes.json", sealedBytes));
        // Flipping the low bit of the last byte alters the sealed data, and even the key that
        // sealed it reports Tampered.
        sealedBytes[^1] ^= 1;
        Assert.Equal(EncryptionFailure.Tampered, Assert.Throws<EncryptionException>(() => Envelope.Open(key, "notes.json", sealedBytes)).Failure);
    }

    [Fact]
    public void SavedKeyFileReadsBackAsTheSameKeyAndADamagedOneIsRefused()
    {
        using VaultKey key = VaultKey.Generate();
        // The file is serialized with a fixed timestamp, the Unix epoch, so nothing depends on the
        // clock.
        byte[] file = RecoveryKeyFile.Serialize(key, DateTimeOffset.UnixEpoch);
        using (VaultKey read = RecoveryKeyFile.Parse(file))
        {
            // The keys are compared by Fingerprint, not byte for byte.
            Assert.Equal(key.Fingerprint, read.Fingerprint);
        }

        string text = Encoding.UTF8.GetString(file);
        using VaultKey other = VaultKey.Generate();
        byte[] root = new byte[VaultKey.Length];
        other.CopyTo(root);
        // Replaces the base64 key field with another key's bytes and leaves the rest of the file
        // as it was; the NotEqual check confirms the pattern matched.
        string swapped = System.Text.RegularExpressions.Regex.Replace(text, "\"key\": \"[^\"]+\"", "\"key\": \"" + Convert.ToBase64String(root) + "\"");
        Assert.NotEqual(text, swapped);
        Assert.Throws<InvalidDataException>(() => RecoveryKeyFile.Parse(Encoding.UTF8.GetBytes(swapped)));
        // An empty JSON object is refused with the same exception.
        Assert.Throws<InvalidDataException>(() => RecoveryKeyFile.Parse(Encoding.UTF8.GetBytes("{}")));
    }
}
