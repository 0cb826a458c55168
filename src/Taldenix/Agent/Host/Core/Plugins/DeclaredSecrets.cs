/*
 * Gives plugins access to the secrets they declare, keyed by feature id. Declarations come from
 * the feature's entry in the current publication snapshot. Read, save and delete first confirm
 * that the key is declared there. They then open a PluginSecureStore for that feature over the
 * shared credential store. Values cross the store as UTF-8 bytes.
 */
using System.Collections.Immutable;
using System.Text;
using SecureStore;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class DeclaredSecrets
{
    private readonly PluginPublicationState publication;
    private readonly ICredentialStore credentials;

    public DeclaredSecrets(PluginPublicationState publication, ICredentialStore credentials)
    {
        this.publication = publication;
        this.credentials = credentials;
    }

    public async Task<ImmutableArray<SecretDeclaration>> ListAsync(
        string featureId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        var snapshot = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // An unpublished feature yields an empty list, which makes every key undeclared in
        // StoreAsync.
        return snapshot.Generations.TryGetValue(featureId, out var published) ? published.Secrets : [];
    }

    public async Task<string?> ReadAsync(string featureId, string key, CancellationToken cancellationToken = default)
    {
        var store = await StoreAsync(featureId, key, cancellationToken).ConfigureAwait(false);
        var value = await store.ReadAsync(key, cancellationToken).ConfigureAwait(false);
        // A missing value stays null; stored bytes are decoded as UTF-8.
        return value is null ? null : Encoding.UTF8.GetString(value);
    }

    public async Task SaveAsync(string featureId, string key, string value, CancellationToken cancellationToken = default)
    {
        // An empty value is rejected before the publication snapshot is read.
        ArgumentException.ThrowIfNullOrEmpty(value);
        var store = await StoreAsync(featureId, key, cancellationToken).ConfigureAwait(false);
        await store.SaveAsync(key, Encoding.UTF8.GetBytes(value), cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string featureId, string key, CancellationToken cancellationToken = default)
    {
        var store = await StoreAsync(featureId, key, cancellationToken).ConfigureAwait(false);
        await store.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
    }

    private async Task<PluginSecureStore> StoreAsync(
        string featureId,
        string key,
        CancellationToken cancellationToken)
    {
        // The key is checked here, and featureId is checked inside ListAsync.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var declared = await ListAsync(featureId, cancellationToken).ConfigureAwait(false);
        // Keys match by exact string equality, so a declared "Token" does not admit "token".
        if (!declared.Any((secret) => secret.Key == key))
        {
            throw new ArgumentException(featureId + " declares no secret named " + key + ".", nameof(key));
        }

        // A new store is built for each call and scoped to the feature id.
        return new PluginSecureStore(credentials, featureId);
    }
}
