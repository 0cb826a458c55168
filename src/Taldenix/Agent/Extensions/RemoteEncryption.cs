/*
 * Builds the extension's store key from an encryption grant sent over JSON-RPC, and reports
 * encryption state back through the same connection. The key exists only when the grant carried
 * key bytes; the directive is always copied from the grant.
 */
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using Taldenix.Encryption;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

/// <summary>
/// The extension-side encryption grant. The wire key byte array is loaded into
/// StoreKey, then best-effort zeroed.
/// </summary>
internal sealed class RemoteEncryption : IPluginEncryption
{
    private readonly JsonRpc connection;

    /// <summary>
    /// Null when the grant carried no key bytes, and it is set only in the constructor.
    /// </summary>
    public StoreKey? Key { get; }

    public EncryptionDirective Directive { get; }

    public RemoteEncryption(JsonRpc connection, string extensionId, ExtensionEncryption grant)
    {
        this.connection = connection;
        Directive = grant.Directive;
        byte[]? key = grant.Key;
        if (key != null)
        {
            // The key is bound to this extension id and the grant's key version.
            Key = StoreKey.FromBytes(extensionId, grant.KeyVersion, key);
            // The wipe runs after FromBytes and overwrites the grant's own array, so grant.Key
            // reads as zeros from here on.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    public async ValueTask ReportAsync(PluginEncryptionState state, string? failureCategory = null, CancellationToken cancellationToken = default)
    {
        // The state and the optional failure category go out as one EncryptionReport, and the
        // empty reply is awaited so that failures reach the caller.
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "encryption/report", new EncryptionReport(state, failureCategory), cancellationToken).ConfigureAwait(false);
    }
}
