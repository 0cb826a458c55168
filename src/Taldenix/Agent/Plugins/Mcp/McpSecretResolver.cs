using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Interpolates ${secret:NAME} tokens into a value the agent's secure store holds, under the
/// fixed mcp/{identity}/{name} key scheme.
/// </summary>
internal sealed class McpSecretResolver
{
    private readonly IPluginSecureStore secureStore;

    /// <summary>
    /// Creates a resolver over the agent's secure store.
    /// </summary>
    public McpSecretResolver(IPluginSecureStore secureStore)
    {
        this.secureStore = secureStore;
    }

    /// <summary>
    /// Rejects any ${...} token that is not a valid ${secret:NAME} reference, so a typo'd or unsupported
    /// interpolation fails when the configuration is loaded or saved rather than being sent as
    /// literal text.
    /// </summary>
    internal static void Validate(string value)
    {
        int index = 0;
        // Every "${" must open a well-formed secret token; text without "${" passes untouched, and
        // there is no escape for a literal "${".
        while ((index = value.IndexOf("${", index, StringComparison.Ordinal)) >= 0)
        {
            // The token runs to the first '}' after "${", so a name cannot contain '}'.
            int end = value.IndexOf('}', index);
            if (end < 0
                || !value.AsSpan(index).StartsWith("${secret:", StringComparison.Ordinal)
                || !DataStoreNameSyntax.IsValid(value.Substring(index + 9, end - index - 9)))
            {
                throw new InvalidDataException("Unsupported MCP secret interpolation.");
            }

            // Scanning resumes after the closing brace, so each token is checked once and "${"
            // inside a name is never re-read.
            index = end + 1;
        }
    }

    /// <summary>
    /// The secure store key for a secret scoped either to the caller's identity alone or to one of
    /// its accounts.
    /// </summary>
    internal static string Key(McpCredentialScope scope, string name)
    {
        var account = scope.AccountId;
        // Account-scoped keys carry an "account-" segment, so an account's secret never collides
        // with an identity-level secret of the same name.
        return account is null
            ? $"mcp/{scope.Identity}/{name}"
            : $"mcp/{scope.Identity}/account-{account}/{name}";
    }

    /// <summary>
    /// Replaces each ${secret:NAME} token in <paramref name="value"/> with the stored value, under either the
    /// base identity's scheme or a linked account's scheme depending on <paramref name="scope"/>.
    /// Throws <see cref="McpAuthenticationRequiredException"/> if a referenced secret is not set.
    /// </summary>
    internal async Task<string> ResolveAsync(McpCredentialScope scope, string value,
        CancellationToken cancellationToken)
    {
        var result = new System.Text.StringBuilder();
        var index = 0;
        while (index < value.Length)
        {
            var start = value.IndexOf("${", index, StringComparison.Ordinal);
            if (start < 0)
            {
                result.Append(value.AsSpan(index));
                break;
            }

            // Literal text before the token is copied unchanged.
            result.Append(value.AsSpan(index, start - index));
            var end = value.IndexOf('}', start);
            if (end < 0 || !value.AsSpan(start).StartsWith("${secret:", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Unsupported MCP secret interpolation.");
            }

            // Same offset arithmetic as Validate; both methods must agree on the token format.
            var name = value.Substring(start + 9, end - start - 9);
            if (!DataStoreNameSyntax.IsValid(name))
            {
                throw new InvalidDataException("Invalid MCP secret name.");
            }

            var storageKey = Key(scope, name);
            var stored = await this.secureStore.ReadAsync(storageKey, cancellationToken).ConfigureAwait(false)
                ?? throw new McpAuthenticationRequiredException(MissingCredential(name));
            result.Append(System.Text.Encoding.UTF8.GetString(stored));
            // The store's byte buffer is wiped once decoded; the value still lives on as a string
            // in the result.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(stored);
            index = end + 1;
        }

        return result.ToString();
    }

    /// <summary>
    /// The canonical error for a credential that has not been set, pointing the user to where it
    /// can be entered.
    /// </summary>
    internal static string MissingCredential(string name) =>
        $"The credential {name} is not set. Set it under Credentials in Settings, MCP servers.";
}

/// <summary>
/// An MCP server needs authentication.
/// </summary>
internal class McpAuthenticationRequiredException : Exception
{
    public McpAuthenticationRequiredException(string message) : base(message)
    {
    }
}

/// <summary>
/// A sign-in is already in progress for the same scope.
/// </summary>
internal sealed class McpSignInInProgressException : McpAuthenticationRequiredException
{
    public McpSignInInProgressException(string message) : base(message)
    {
    }
}
