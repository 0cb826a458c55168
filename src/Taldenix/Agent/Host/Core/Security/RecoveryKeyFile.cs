using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Encryption;

namespace Taldenix.Agent.Host.Core.Security;

/// <summary>
/// The key file the user saves: a small JSON document with the vault root in base64, its key
/// version, when it was made and the root's fingerprint, which <see cref="Parse"/> checks so a
/// damaged file is refused instead of opening nothing.
/// </summary>
public static class RecoveryKeyFile
{
    private const string Format = "taldenix-agentds-key";
    private const int Version = 1;

    /// <summary>The file's bytes; they hold the key in plain form, so the caller zeroes them.</summary>
    public static byte[] Serialize(VaultKey key, DateTimeOffset created)
    {
        ArgumentNullException.ThrowIfNull(key);
        byte[] root = new byte[VaultKey.Length];
        try
        {
            key.CopyTo(root);
            using MemoryStream buffer = new();
            using (Utf8JsonWriter json = new(buffer, new JsonWriterOptions { Indented = true }))
            {
                json.WriteStartObject();
                json.WriteString("format", Format);
                json.WriteNumber("version", Version);
                json.WriteNumber("keyVersion", key.KeyVersion);
                json.WriteString("created", created);
                json.WriteBase64String("key", root);
                json.WriteString("fingerprint", key.Fingerprint);
                json.WriteEndObject();
            }

            return buffer.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(root);
        }
    }

    /// <summary>The key a saved file holds.</summary>
    /// <exception cref="InvalidDataException">The bytes are no key file, or the key does not match its fingerprint.</exception>
    public static VaultKey Parse(byte[] content)
    {
        byte[]? root = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(content);
            JsonElement file = document.RootElement;
            if (file.ValueKind != JsonValueKind.Object
                || !file.TryGetProperty("format", out JsonElement format) || format.ValueKind != JsonValueKind.String || format.GetString() != Format
                || !file.TryGetProperty("version", out JsonElement version) || version.ValueKind != JsonValueKind.Number || version.GetInt32() != Version
                || !file.TryGetProperty("keyVersion", out JsonElement keyVersion) || keyVersion.ValueKind != JsonValueKind.Number
                || !file.TryGetProperty("key", out JsonElement key) || key.ValueKind != JsonValueKind.String
                || !file.TryGetProperty("fingerprint", out JsonElement fingerprint) || fingerprint.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException("This is not a Taldenix key file.");
            }

            root = key.GetBytesFromBase64();
            if (root.Length != VaultKey.Length)
            {
                throw new InvalidDataException("The key file holds no key of the right length.");
            }

            VaultKey parsed = VaultKey.FromBytes(root, keyVersion.GetInt32());
            if (!string.Equals(parsed.Fingerprint, fingerprint.GetString(), StringComparison.Ordinal))
            {
                parsed.Dispose();
                throw new InvalidDataException("The key file is damaged: its key does not match its fingerprint.");
            }

            return parsed;
        }
        catch (Exception error) when (error is JsonException or FormatException)
        {
            throw new InvalidDataException("This is not a Taldenix key file.", error);
        }
        finally
        {
            if (root is not null) CryptographicOperations.ZeroMemory(root);
        }
    }
}
