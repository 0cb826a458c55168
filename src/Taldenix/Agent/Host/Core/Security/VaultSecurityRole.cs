using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using Taldenix.Encryption;

using Microsoft.Extensions.DependencyInjection;

using Avalonia.Threading;


namespace Taldenix.Agent.Host.Core.Security;

/// <summary>
/// Storage-encryption change requested through the security role.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VaultRequest>))]
public enum VaultRequest
{
    /// <summary>
    /// Turns on storage encryption.
    /// </summary>
    Encrypt,
    /// <summary>
    /// Turns off storage encryption.
    /// </summary>
    Disable,
}

/// <summary>
/// Core persisted-storage encryption policy. This is an enrollment/consent
/// choice, not process availability and not key custody.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VaultStorageState>))]
public enum VaultStorageState
{
    /// <summary>
    /// No key owns ordinary live data. New and current encrypted state remains
    /// until its explicitly authenticated migration succeeds.
    /// </summary>
    Off,

    /// <summary>
    /// One current key may own all non-cache state, but storage is still
    /// plaintext until an encryption task starts and succeeds.
    /// </summary>
    Enrolled,

    /// <summary>
    /// Only the active root-task lease may create encrypted siblings and copies.
    /// </summary>
    Encrypting,

    /// <summary>
    /// Only the active root-task lease may decrypt bytes currently owned by this key.
    /// </summary>
    Decrypting,

    /// <summary>
    /// Development plugins lost compatible fixed/cache proof while all plugin
    /// directories are hidden and live core code suppresses automatic loading.
    /// Recovery may make encrypted data plaintext again, but its plugin
    /// directories stay hidden as the recovery proof. Core uses the separate
    /// exclusive lease and private final token to stop its own writer and reader.
    /// </summary>
    DecryptingPlugins,
}

/// <summary>
/// Semantic state for one registered store.
/// </summary>
public interface IVaultStore
{
    /// <summary>
    /// Identifies the store.
    /// </summary>
    string StoreId { get; }

    /// <summary>
    /// The store's kind.
    /// </summary>
    StoreKind Kind { get; }

    /// <summary>
    /// Checks that the key matches this store.
    /// </summary>
    Task VerifyKeyAsync(StoreKey key, CancellationToken cancellationToken);

    /// <summary>
    /// Encrypts the store with the key.
    /// </summary>
    Task EncryptAsync(StoreKey key, CancellationToken cancellationToken);

    /// <summary>
    /// Decrypts the store with the key.
    /// </summary>
    Task DecryptAsync(StoreKey key, CancellationToken cancellationToken);
}
