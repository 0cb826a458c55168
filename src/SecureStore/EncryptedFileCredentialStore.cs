using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SecureStore.Internal;

namespace SecureStore;

/// <summary>
/// The portable fallback store. It keeps each secret as a <see cref="ISecretProtector"/>-sealed entry,
/// so the bytes on disk are never plaintext, and it can be read and updated by another application
/// only if that application holds the protector and the file.
/// </summary>
public sealed class EncryptedFileCredentialStore : ICredentialStore, IDisposable
{
    private readonly ISecretProtector _protector;
    private readonly string _filePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates a store backed by the file at <paramref name="filePath"/>.</summary>
    public EncryptedFileCredentialStore(ISecretProtector protector, string filePath)
    {
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        _protector = protector;
        _filePath = Path.GetFullPath(filePath);
    }

    /// <inheritdoc />
    public async ValueTask<string?> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        var key = CredentialName.Normalize(name);
        // One gate serialises the read-modify-write cycle within this instance, so concurrent sets
        // cannot drop each other's entries.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync(cancellationToken).ConfigureAwait(false);
            if (!entries.TryGetValue(key, out var sealedValue))
            {
                return null;
            }

            // A corrupt or foreign entry throws here rather than returning null, so a missing name
            // and a damaged entry stay distinguishable.
            var plaintext = _protector.Unprotect(Convert.FromBase64String(sealedValue));
            try
            {
                return Encoding.UTF8.GetString(plaintext);
            }
            finally
            {
                // The decrypted bytes are wiped once the string is built; the returned string
                // itself cannot be wiped.
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask SetAsync(string name, string secret, CancellationToken cancellationToken = default)
    {
        var key = CredentialName.Normalize(name);
        // Empty or whitespace secrets are refused, which keeps the same rule as the in-memory
        // store.
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var plaintext = Encoding.UTF8.GetBytes(secret);
            try
            {
                entries[key] = Convert.ToBase64String(_protector.Protect(plaintext));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }

            await WriteAsync(entries, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        var key = CredentialName.Normalize(name);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // The file is rewritten only when something was removed, so deleting an unknown name
            // leaves the disk untouched.
            if (entries.Remove(key))
            {
                await WriteAsync(entries, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _gate.Dispose();
    }

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            // A missing file reads as an empty store, so the first set creates it.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        await using var stream = File.OpenRead(_filePath);
        var entries = await JsonSerializer
            .DeserializeAsync(stream, EncryptedFileCredentialJsonContext.Default.Entries, cancellationToken)
            .ConfigureAwait(false);
        // The result is copied into an ordinal dictionary, so name lookups stay case-sensitive
        // whatever comparer deserialisation used.
        return entries is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(entries, StringComparer.Ordinal);
    }

    private async Task WriteAsync(Dictionary<string, string> entries, CancellationToken cancellationToken)
    {
        // The parent is owner-only, so nothing is left readable by other users while the
        // file is still on its way into place.
        var directory = Path.GetDirectoryName(_filePath);
        if (directory is null)
        {
            throw new SecureStoreException($"The secret file path '{_filePath}' has no directory.");
        }

        Directory.CreateDirectory(directory);
        // The directory is restricted before the temporary file is created, so the file is never
        // reachable through an open parent.
        RestrictToOwner(directory, isDirectory: true);

        var temporaryPath = _filePath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            // Permissions are narrowed before any data is written, while the file is still empty.
            RestrictToOwner(temporaryPath, isDirectory: false);
            await JsonSerializer
                .SerializeAsync(stream, entries, EncryptedFileCredentialJsonContext.Default.Entries, cancellationToken)
                .ConfigureAwait(false);
        }

        // Writing to a temporary file and then moving it over the target means a failure mid-write
        // leaves the previous file whole.
        File.Move(temporaryPath, _filePath, overwrite: true);
        // The mode is set again after the move so the final path ends up owner-only.
        RestrictToOwner(_filePath, isDirectory: false);
    }

    private static void RestrictToOwner(string path, bool isDirectory)
    {
        if (OperatingSystem.IsWindows())
        {
            // Windows file access comes from the ACL on the parent directory, which the host
            // application manages; there is no portable per-file equivalent of a 0600 mode.
            return;
        }

        // Directories need execute to be traversed; files get read and write only, the 0600 mode.
        var mode = isDirectory
            ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
            : UnixFileMode.UserRead | UnixFileMode.UserWrite;
        File.SetUnixFileMode(path, mode);
    }
}

/// <summary>Source-generated JSON metadata for the encrypted file credential store.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "Entries")]
internal sealed partial class EncryptedFileCredentialJsonContext : JsonSerializerContext;
