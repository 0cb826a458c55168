using System.Security.Cryptography;
using System.Text;
using Taldenix.Agent.Sdk;
using SecureStore;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Provides host secure storage for one plugin's logical keys only. The provider
/// receives exact bytes through a Base64 avoidance marker for every backend,
/// preventing a UTF-8 replacement round trip from changing protected content.
/// </summary>
internal sealed class PluginSecureStore : IPluginSecureStore
{
    /// <summary>
    /// Values without this marker are refused on read, so only values this class wrote are decoded.
    /// </summary>
    private const string EncodingPrefix = "agent-ds.bytes.v1:";
    // Reject invalid bytes rather than silently substituting U+FFFD; every
    // plugin ID accepted by the host is valid UTF-8.
    private static readonly UTF8Encoding IdentifierEncoding = new(false, true);
    private readonly ICredentialStore provider;
    private readonly string prefix;

    public PluginSecureStore(ICredentialStore provider, string pluginId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        this.provider = provider;
        // Plugin IDs and keys are stored as SHA-256 hex, so names have a fixed length and carry no
        // raw identifier text; a plugin's names all share its own prefix.
        prefix = "agent-ds.plugin." + Digest(pluginId) + ".";
    }

    public async ValueTask<byte[]?> ReadAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        var value = await provider.GetAsync(Name(key), cancellationToken).ConfigureAwait(false);
        if (value is null) return null;
        if (!value.StartsWith(EncodingPrefix, StringComparison.Ordinal))
            throw new InvalidDataException("Unsupported plugin credential encoding.");
        // Base64 keeps exact bytes through string-only backends; a damaged payload throws
        // FormatException.
        return Convert.FromBase64String(value[EncodingPrefix.Length..]);
    }

    public ValueTask SaveAsync(
        string key,
        ReadOnlyMemory<byte> value,
        CancellationToken cancellationToken = default)
    {
        // A backend may know it has no await point. Do not expose a successful
        // synchronous completion after the host requested cancellation.
        var name = Name(key);
        cancellationToken.ThrowIfCancellationRequested();
        return provider.SetAsync(
            name,
            EncodingPrefix + Convert.ToBase64String(value.Span), cancellationToken);
    }

    public ValueTask DeleteAsync(
        string key,
        CancellationToken cancellationToken = default) =>
        provider.DeleteAsync(Name(key), cancellationToken);

    private string Name(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return prefix + Digest(key);
    }

    private static string Digest(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(IdentifierEncoding.GetBytes(value)));
}
