using System.Runtime.CompilerServices;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.Support.Cache;
using Taldenix.Inference.Connect.Support.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Describes a provider-backed context cache. Equal identity remains reusable until
/// <see cref="IsValid"/> becomes false.
/// </summary>
public sealed partial class LlmContextCache :
    IEquatable<LlmContextCache>,
    ILlmSemanticCacheEntry<LlmContextCacheState, LlmContextCacheIdentity>,
    ILlmEquatableSemanticCacheEntry<LlmContextCache, LlmContextCacheState>
{
    /// <summary>Value-equality contract over profile, exact model, provider cache, and expiry.</summary>
    public static IEqualityComparer<LlmContextCache> IdentityComparer { get; } = LlmContextCacheIdentityEqualityComparer.Instance;

    /// <summary>The Connect API registration whose endpoints observe validity.</summary>
    public LlmConnectAgenticProfile Profile { get; }

    /// <summary>The exact Connect model name.</summary>
    public string ModelName { get; }

    /// <summary>The provider cache/resource name, when one was returned.</summary>
    public string? CacheName { get; }

    /// <summary>The optional provider expiry timestamp.</summary>
    public DateTimeOffset? ExpiresAt { get; }

    /// <summary>False when the host explicitly invalidated this identity after observing invalidation.</summary>
    public bool IsValid => this.semanticCache.IsValid;

    /// <summary>Initializes a cache description.</summary>
    public LlmContextCache(
        LlmConnectAgenticProfile profile,
        string modelName,
        string? cacheName = null,
        DateTimeOffset? expiresAt = null,
        bool isValid = true)
    {
        // Profile is required because identity, equality and hashing all include it; a null
        // profile would leave the cache with no registration whose endpoints observe validity.
        this.Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        // Blank or whitespace-only names are rejected rather than normalized, so an empty model
        // name can never become part of a cache identity.
        this.ModelName = string.IsNullOrWhiteSpace(modelName) ? throw new ArgumentException("Model name is required.", nameof(modelName)) : modelName;
        // Cache name and expiry are kept as given, including null, and both take part in identity
        // equality.
        this.CacheName = cacheName;
        this.ExpiresAt = expiresAt;
        // Validity lives in a separate state entry rather than in identity, so WithValidity gives
        // an equal cache whose validity can differ independently.
        this.semanticCache = new LlmSemanticCacheEntryState(isValid);
    }

    /// <summary>Creates an independent differently-valid cache state entry for the same cache identity.</summary>
    public LlmContextCache WithValidity(bool isValid) => new(this.Profile, this.ModelName, this.CacheName, this.ExpiresAt, isValid);

    /// <summary>Provider detail for hosts that must address the cache. This does not change identity.</summary>
    public object? ProviderSpecificCacheValue => null;

    /// <summary>
    /// Both semantic-cache views expose the same state instance, so validity reads agree whichever
    /// interface a caller uses.
    /// </summary>
    ILlmSemanticCacheEntryState<LlmContextCacheState> ILlmSemanticCacheEntry<LlmContextCacheState>.State => this.semanticCache;
    ILlmSemanticCacheEntryState<LlmContextCacheState, LlmContextCacheIdentity> ILlmSemanticCacheEntry<LlmContextCacheState, LlmContextCacheIdentity>.SemanticState => this.semanticCache;

    /// <inheritdoc />
    public bool Equals(LlmContextCache? other) => ReferenceEquals(this, other) || (other is not null && LlmContextCacheSemanticContract.AreSemanticallySame(this, other));

    /// <inheritdoc />
    public override bool Equals(object? obj) => this.Equals(obj as LlmContextCache);

    /// <inheritdoc />
    public override int GetHashCode() => LlmContextCacheSemanticContract.CreateIdentity(this).GetHashCode();

    /// <inheritdoc />
    public override string ToString() => LlmContextCacheSemanticContract.ToString(this);

    /// <summary>Creates a new valid provider-identity descriptor without embedding a live state token.</summary>
    public static bool TryCreateCurrent(
        LlmConnectAgenticProfile? profile,
        string? modelName,
        string? cacheName,
        DateTimeOffset? expiresAt,
        out LlmContextCache? cache) => LlmContextCacheSemanticContract.TryCreateCurrent(profile, modelName, cacheName, expiresAt, out cache);
}
