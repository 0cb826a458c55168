/*
 * Builds a package fingerprint in two steps. ReadFileAsync streams one file through SHA-256 and
 * records its normalized relative path, byte length and 32-byte digest. Compute then combines a
 * set of those records into one lowercase hex SHA-256. It sorts entries by the UTF-8 bytes of
 * their normalized names and frames them after a fixed domain string with big-endian 64-bit length
 * prefixes, so input order does not change the result and adjacent fields cannot run together.
 * IsValid checks for the string shape that Compute produces.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A complete SHA-256 identity for one regular file inside a candidate package.</summary>
public sealed record PluginPackageFileDigest(string RelativePath, ulong Length, System.Collections.Immutable.ImmutableArray<byte> Sha256);

/// <summary>
/// Computes a package identity over its files.
/// Relative paths are UTF-8 encoded and sorted ordinally before being framed with length prefixes.
/// </summary>
public static class PluginPackageFingerprint
{
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the output of ToHexStringLower over a 32-byte
    /// hash; null or uppercase digits fail.
    /// </summary>
    public static bool IsValid(string? fingerprint) =>
        fingerprint?.Length == 64 && fingerprint.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static async Task<PluginPackageFileDigest> ReadFileAsync(
        string relativePath,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        var normalized = PluginPackagePath.Normalize(relativePath);
        ArgumentNullException.ThrowIfNull(content);
        if (!content.CanRead)
        {
            throw new ArgumentException("A readable file stream is required.", nameof(content));
        }
        // A non-seekable stream cannot be checked and is taken as starting at its beginning. A
        // seekable stream past zero would hash only part of the file.
        if (content.CanSeek && content.Position != 0)
        {
            throw new ArgumentException("Read the complete file from its beginning.", nameof(content));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            ulong length = 0;
            while (true)
            {
                var read = await content.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                // checked makes an overflowing byte total throw OverflowException instead of
                // wrapping around to a small length.
                length = checked(length + (ulong)read);
                hash.AppendData(buffer, 0, read);
            }

            cancellationToken.ThrowIfCancellationRequested();
            return new PluginPackageFileDigest(
                normalized,
                length,
                System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(hash.GetHashAndReset()));
        }
        finally
        {
            // The rented buffer held file content, so it is cleared before the shared pool can
            // hand it to another caller.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// Canonicalizes the supplied file set by relative path and returns a lowercase SHA-256.
    /// Every file must carry a complete SHA-256 digest.
    /// </summary>
    public static string Compute(IEnumerable<PluginPackageFileDigest> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var supplied = files.ToArray();
        // Null entries and default or wrong-length digests are refused before any hashing starts.
        if (supplied.Any(file => file is null || file.Sha256.IsDefault || file.Sha256.Length != 32))
        {
            throw new ArgumentException("Every file requires a complete SHA-256 digest.", nameof(files));
        }

        // normalizedNames is read by position, pairing each supplied file with the name at the
        // same index.
        var normalizedNames = PluginPackagePath.NormalizeFiles(supplied.Select(file => file.RelativePath));
        var sorted = supplied
            .Select((file, index) => (File: file, NameUtf8: Encoding.UTF8.GetBytes(normalizedNames[index])))
            .ToArray();
        // The comparison works on raw UTF-8 bytes, so it does not depend on culture. For example,
        // "B.dll" (0x42) sorts before "a.dll" (0x61).
        Array.Sort(sorted, static (left, right) => left.NameUtf8.AsSpan().SequenceCompareTo(right.NameUtf8));

        using var fingerprint = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        fingerprint.AppendData("agent-ds-plugin-fingerprint-v1\0"u8);
        // Every length is written as 8 big-endian bytes, so a count of 3 becomes 00 00 00 00 00 00
        // 00 03.
        AppendLength(fingerprint, (ulong)sorted.Length);
        foreach (var item in sorted)
        {
            AppendLength(fingerprint, (ulong)item.NameUtf8.Length);
            fingerprint.AppendData(item.NameUtf8);
            AppendLength(fingerprint, item.File.Length);
            fingerprint.AppendData(item.File.Sha256.AsSpan());
        }
        return Convert.ToHexStringLower(fingerprint.GetHashAndReset());
    }

    private static void AppendLength(IncrementalHash hash, ulong value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        hash.AppendData(bytes);
    }
}
