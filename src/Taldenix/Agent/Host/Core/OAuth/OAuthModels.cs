/*
 * Describes OAuth providers and per-account sign-in status, and gives a plugin a capability
 * limited to the accounts it declared. Find matches a requested account key to one of those
 * declarations. Wrap puts an existing web client inside a decorator. For each request, that
 * decorator looks up the account's provider through the shared OAuthAccounts. If the request
 * targets one of the provider's API hosts, it fetches an access token and sets it as a bearer
 * header. It then hands the request to the inner client.
 */
using System.Collections.Immutable;
using System.Net.Http.Headers;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.OAuth;

public sealed record OAuthProvider(
	string Id,
	string DisplayName,
	string AuthorizeUrl,
	IReadOnlyList<string> Scopes,
	IReadOnlyList<string> ApiHosts,
	bool Revocable,
	string? AccountsPageUrl);

public sealed record OAuthAccountStatus(
	string PluginId,
	AccountDeclaration Account,
	DateTimeOffset? UserSignedInAt,
	DateTimeOffset? ProjectSignedInAt)
{
	public PluginAccountOperation UserOperation { get; init; }

	public PluginAccountOperation ProjectOperation { get; init; }
}

/// <summary>The capability a plugin may hold: the Host resolves every request to the one account it declared.</summary>
internal sealed class PluginAccounts
{
	private readonly OAuthAccounts accounts;
	private readonly string pluginId;
	private readonly string pluginName;
	private readonly ImmutableArray<AccountDeclaration> declared;

	public PluginAccounts(OAuthAccounts accounts, string pluginId, string pluginName, ImmutableArray<AccountDeclaration> declared)
	{
		this.accounts = accounts;
		this.pluginId = pluginId;
		this.pluginName = pluginName;
		this.declared = declared;
	}

	internal AccountDeclaration Find(OAuthAccount account)
	{
		ArgumentNullException.ThrowIfNull(account);
		// Declarations are matched by Key alone, and the first match wins. An undeclared key
		// throws ArgumentException rather than returning null.
		return declared.FirstOrDefault(item => item.Key == account.Key)
			?? throw new ArgumentException($"{pluginId} declares no account named {account.Key}.", nameof(account));
	}

	internal IWebClient Wrap(IWebClient inner, AccountDeclaration account, Guid? projectId) => new OAuthWebClient(inner, this, account, projectId);

	private sealed class OAuthWebClient(IWebClient inner, PluginAccounts owner, AccountDeclaration account, Guid? projectId) : IWebClient
	{
		public async Task<HttpResponseMessage> SendAsync(
			HttpRequestMessage request,
			HttpCompletionOption completionOption = HttpCompletionOption.ResponseHeadersRead,
			CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(request);

			var uri = request.RequestUri;
			// A token is added only for absolute https URIs. Relative or plain http requests are
			// forwarded unchanged, and the provider is never looked up for them.
			if (uri is { IsAbsoluteUri: true, Scheme: "https" })
			{
				var provider = await owner.accounts.GetProviderAsync(account.Provider, cancellationToken).ConfigureAwait(false);
				// The host is compared without regard to case and without the port. For example,
				// "API.example.com:8443" matches an ApiHosts entry "api.example.com".
				if (provider.ApiHosts.Contains(uri.IdnHost, StringComparer.OrdinalIgnoreCase))
				{
					var accessToken = await owner.accounts.GetAccessTokenAsync(owner.pluginId, owner.pluginName, account, provider, projectId, cancellationToken)
						.ConfigureAwait(false);
					// This overwrites any Authorization header the caller had already set on the
					// request.
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
				}
			}

			return await inner.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Disposing the wrapper disposes the inner client, so whoever calls Wrap gives up separate
		/// ownership of it.
		/// </summary>
		public ValueTask DisposeAsync() => inner.DisposeAsync();
	}
}
