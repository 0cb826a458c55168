namespace Taldenix.Inference.Common;

/// <summary>Creates a fresh authorization header for one HTTP request.</summary>
public interface IProviderAuthorization
{
    /// <summary>
    /// Call once per HTTP request rather than caching the header, so each request gets a fresh
    /// authorization.
    /// </summary>
    ValueTask<ProviderAuthorizationHeader> GetAsync(CancellationToken cancellationToken = default);
}
