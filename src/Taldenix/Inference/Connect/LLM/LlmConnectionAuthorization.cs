using Taldenix.Inference.Common;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Adapts connection access to one exact provider-authorization owner.
/// </summary>
public sealed class LlmConnectionAuthorization : IProviderAuthorization
{
    private readonly string _connectionId;
    private readonly LlmConnectionAccess _access;
    /// <summary>
    /// Creates an exact-owner authorization adapter.
    /// </summary>
    public LlmConnectionAuthorization(string connectionId, LlmConnectionAccess access)
    {
        // Null, empty or whitespace ids are rejected, so every call targets one fixed connection.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        _connectionId = connectionId;
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    /// <summary>
    /// Returns a live owner-scoped bearer header.
    /// </summary>
    public async ValueTask<ProviderAuthorizationHeader> GetAsync(CancellationToken cancellationToken = default)
    {
        // Each call acquires again, so an expiring OAuth credential is refreshed and saved before
        // the header is built.
        LlmConnection connection = await _access.AcquireAsync(_connectionId, cancellationToken);
        string? token = LlmCredential.Parse(connection.Credential)?.OAuth?.AccessToken;
        // A connection with no OAuth access token, including one whose credential does not parse,
        // cannot produce a bearer header.
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("The connection requires an OAuth sign-in.");
        return new ProviderAuthorizationHeader("Bearer", token);
    }
}
