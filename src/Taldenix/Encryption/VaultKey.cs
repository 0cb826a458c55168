using System.Security.Cryptography;
using System.Text;

namespace Taldenix.Encryption;

/// <summary>
/// One root key from which every per-store key is derived.
/// 
/// <para><b>Unlocking does not decrypt anything.</b> It derives sub-keys; each store is
/// handed its own key.</para>
/// </summary>
public sealed class VaultKey : IDisposable
{
    public const int Length = 32;
    public const int DerivationVersion = 1;

    private static readonly byte[] FingerprintLabel =
        Encoding.ASCII.GetBytes("taldenix-vault-fingerprint-v1");

    private readonly byte[] root;
    private bool disposed;

    private VaultKey(byte[] root, int keyVersion)
    {
        this.root = root;
        KeyVersion = keyVersion;
        // Computed once while the root is intact, so the string stays readable after Dispose wipes
        // the root.
        Fingerprint = ComputeFingerprint(root);
    }

    public int KeyVersion { get; }

    /// <summary>
    /// A short confirmation that two people unlocked the <b>same</b> vault -- enough to
    /// catch a wrong key, not enough to reconstruct it.
    /// </summary>
    public string Fingerprint { get; }

    public static VaultKey Generate(int keyVersion = DerivationVersion) =>
        new(RandomNumberGenerator.GetBytes(Length), CheckVersion(keyVersion));

    public static VaultKey FromBytes(ReadOnlySpan<byte> root, int keyVersion = DerivationVersion)
    {
        if (root.Length != Length)
        {
            throw new ArgumentException($"A vault root key is {Length} bytes.", nameof(root));
        }

        // ToArray copies the input, so the caller keeps its own buffer and Dispose wipes only this
        // copy.
        return new VaultKey(root.ToArray(), CheckVersion(keyVersion));
    }

    /// <summary>Computed on its own so it can be shown without forming a full key.</summary>
    public static string ComputeFingerprint(ReadOnlySpan<byte> root)
    {
        if (root.Length != Length)
        {
            throw new ArgumentException($"A vault root key is {Length} bytes.", nameof(root));
        }

        Span<byte> mac = stackalloc byte[Length];
        // The root is the HMAC key and the fixed label is the message. The 32-byte MAC becomes 64
        // lowercase hex characters.
        HMACSHA256.HashData(root, FingerprintLabel, mac);
        return Convert.ToHexStringLower(mac);
    }

    /// <summary>The 32 root bytes, copied out.</summary>
    public void CopyTo(Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        if (destination.Length < Length)
        {
            throw new ArgumentException($"The destination must hold {Length} bytes.", nameof(destination));
        }

        root.CopyTo(destination);
    }

    /// <summary>
    /// These strings are part of the derivation input, so renaming one changes the key of every
    /// store of that kind.
    /// </summary>
    private static string KindLabel(StoreKind kind) => kind switch
    {
        StoreKind.Database => "database",
        StoreKind.Asset => "asset",
        StoreKind.Plugin => "plugin",
        StoreKind.Settings => "settings",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown store kind."),
    };

    /// <summary>
    /// HKDF-SHA256 from the vault root, with an empty salt.
    /// 
    /// <para>The <c>info</c> is <c>taldenix-store-key-v{version}|{application}|{kind}|{storeId}</c>,
    /// with the derivation version in the label.</para>
    /// </summary>
    public StoreKey DeriveStoreKey(string application, StoreKind kind, string storeId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        ArgumentException.ThrowIfNullOrWhiteSpace(application);
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        if (application.Contains('|', StringComparison.Ordinal))
        {
            throw new ArgumentException("An application name cannot contain '|'.", nameof(application));
        }

        // The info string is the full identity of a derived key. Changing the prefix, the version
        // number, the separators or any label gives every store a different key, and existing data
        // would no longer open. Application names reject '|' so the first fields split one way
        // only.
        var info = Encoding.UTF8.GetBytes($"taldenix-store-key-v{DerivationVersion}|{application}|{KindLabel(kind)}|{storeId}");
        // HKDF-SHA256 expands the root into StoreKey.Length (32) bytes. With the empty salt, the
        // same root and info always give the same key.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, root, StoreKey.Length, Array.Empty<byte>(), info);

        // StoreKey.FromBytes copies its input, so the intermediate can be wiped at once.
        try
        {
            return StoreKey.FromBytes(storeId, KeyVersion, key);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before wiping, so a repeated Dispose returns early. From here on, CopyTo and
        // DeriveStoreKey throw.
        disposed = true;
        CryptographicOperations.ZeroMemory(root);
    }

    private static int CheckVersion(int keyVersion)
    {
        if (keyVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(keyVersion), "A key version is positive.");
        }

        return keyVersion;
    }
}
