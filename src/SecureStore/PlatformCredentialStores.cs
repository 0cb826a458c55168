// Stand-in for the platform keystores (macOS Keychain, the data-protection keychain, Windows
// Credential Manager, the Linux Secret Service): none of them is reached in this build. Each store
// keeps the secrets in an EncryptedFileCredentialStore sealed by an AesGcmSecretProtector whose key
// file sits beside it in the user's owner-only application data folder, named by the service name.
using System.Security.Cryptography;

namespace SecureStore;

/// <summary>The file-backed store behind each platform store class.</summary>
public abstract class KeyFileCredentialStore : ICredentialStore
{
    private const int KeyLength = 32;
    private readonly Lazy<EncryptedFileCredentialStore> store;

    protected KeyFileCredentialStore(SecureStoreOptions options, string folderName)
    {
        ArgumentNullException.ThrowIfNull(options);
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            options.ServiceName,
            folderName);
        store = new Lazy<EncryptedFileCredentialStore>(() => Open(folder));
    }

    public ValueTask<string?> GetAsync(string name, CancellationToken cancellationToken = default) => store.Value.GetAsync(name, cancellationToken);

    public ValueTask SetAsync(string name, string secret, CancellationToken cancellationToken = default) => store.Value.SetAsync(name, secret, cancellationToken);

    public ValueTask DeleteAsync(string name, CancellationToken cancellationToken = default) => store.Value.DeleteAsync(name, cancellationToken);

    private static EncryptedFileCredentialStore Open(string folder)
    {
        Directory.CreateDirectory(folder);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var keyPath = Path.Combine(folder, "credential.key");
        if (!File.Exists(keyPath))
        {
            var fresh = RandomNumberGenerator.GetBytes(KeyLength);
            try
            {
                using var stream = new FileStream(keyPath, FileMode.CreateNew, FileAccess.Write);
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }

                stream.Write(fresh);
            }
            catch (IOException) when (File.Exists(keyPath))
            {
            }
            finally
            {
                CryptographicOperations.ZeroMemory(fresh);
            }
        }

        var key = File.ReadAllBytes(keyPath);
        try
        {
            if (key.Length != KeyLength)
            {
                throw new SecureStoreException($"The credential key {keyPath} is {key.Length} bytes; it must be {KeyLength}.");
            }

            return new EncryptedFileCredentialStore(new AesGcmSecretProtector(key), Path.Combine(folder, "credentials"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}

/// <summary>The macOS login-keychain store (stand-in: the key-file store).</summary>
public sealed class MacKeychainCredentialStore(SecureStoreOptions options) : KeyFileCredentialStore(options, "keychain");

/// <summary>The macOS data-protection keychain store (stand-in: the key-file store, kept apart from the login one).</summary>
public sealed class MacDataProtectionKeychainCredentialStore(SecureStoreOptions options) : KeyFileCredentialStore(options, "data-protection-keychain");

/// <summary>The Windows Credential Manager store (stand-in: the key-file store).</summary>
public sealed class WindowsCredentialManagerCredentialStore(SecureStoreOptions options) : KeyFileCredentialStore(options, "credential-manager");

/// <summary>The Linux Secret Service store (stand-in: the key-file store).</summary>
public sealed class LinuxSecretServiceCredentialStore(SecureStoreOptions options) : KeyFileCredentialStore(options, "secret-service");

/// <summary>The store of a platform with no credential store: every call fails.</summary>
public sealed class UnsupportedPlatformCredentialStore : ICredentialStore
{
    public ValueTask<string?> GetAsync(string name, CancellationToken cancellationToken = default) => throw Unsupported();

    public ValueTask SetAsync(string name, string secret, CancellationToken cancellationToken = default) => throw Unsupported();

    public ValueTask DeleteAsync(string name, CancellationToken cancellationToken = default) => throw Unsupported();

    private static SecureStoreException Unsupported() => new("This platform has no credential store.");
}
