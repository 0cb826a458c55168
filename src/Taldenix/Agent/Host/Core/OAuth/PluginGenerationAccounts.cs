/*
 * Implements a plugin generation's account service as a thin gate in front of OAuthAccounts. Every
 * call first resolves the requested account against the plugin's declarations and checks its layer
 * against the project id, so invalid requests throw before any sign-in work starts. Each operation
 * then runs under a PluginOwnedOperation token tied to the generation's lifetime. Change
 * notifications go through PluginSubscription under "Accounts.Changed".
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>
/// A loaded generation's granted account service, one for each gated plugin: the declaration check of
/// <see cref="PluginAccounts"/> joined to the generation's retirement and lifetime token.
/// </summary>
internal sealed class PluginGenerationAccounts(
	OAuthAccounts owner,
	PluginAccounts declared,
	PluginGenerationLifetime generation,
	IAuthorizationPresenter presenter) : IPluginAccounts
{
	private AccountDeclaration Find(OAuthAccount account)
	{
		var declaration = declared.Find(account);
		// This runs after the declaration lookup, because it needs the resolved declaration that
		// an undeclared key never yields.
		OAuthAccounts.CheckLayer(generation.PluginId, declaration, account.ProjectId);
		return declaration;
	}

	public async Task<PluginAccountStatus> GetStatusAsync(OAuthAccount account, CancellationToken cancellationToken = default)
	{
		// The operation is disposed when the method returns, so its token is valid only while the
		// owner call is awaited.
		using var operation = new PluginOwnedOperation(generation, cancellationToken);
		return await owner.GetStatusAsync(generation.PluginId, Find(account), account.ProjectId, operation.Token).ConfigureAwait(false);
	}

	public async Task SignInAsync(OAuthAccount account, CancellationToken cancellationToken = default)
	{
		using var operation = new PluginOwnedOperation(generation, cancellationToken);
		await owner.SignInAsync(generation.PluginId, Find(account), account.ProjectId, presenter, operation.Token).ConfigureAwait(false);
	}

	public async Task SignOutAsync(OAuthAccount account, CancellationToken cancellationToken = default)
	{
		using var operation = new PluginOwnedOperation(generation, cancellationToken);
		await owner.SignOutAsync(generation.PluginId, Find(account), account.ProjectId, operation.Token).ConfigureAwait(false);
	}

	public async ValueTask<IAsyncDisposable> SubscribeAsync(
		OAuthAccount account,
		Func<CancellationToken, ValueTask> changed,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(changed);
		using var operation = new PluginOwnedOperation(generation, cancellationToken);
		// The result is discarded: the call only makes an undeclared account or a wrong layer
		// throw before anything is subscribed.
		Find(account);

		// The int argument carries nothing: the owner's callback always passes 0, and the adapter
		// ignores it and calls changed with only the token.
		return await PluginSubscription<int>.SubscribeAsync(
			generation,
			"Accounts.Changed",
			generation.PluginId,
			(wrapped, token) => owner.SubscribeAsync(generation.PluginId, account.Key, account.ProjectId, callbackToken => wrapped(0, callbackToken), token),
			(_, token) => changed(token),
			operation.Token).ConfigureAwait(false);
	}
}
