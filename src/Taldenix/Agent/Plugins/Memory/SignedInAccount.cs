/*
 * Builds an account key from the broker and account id. A different identity fails closed with
 * UnauthorizedAccessException.
 */
namespace Taldenix.Agent.Plugins.Memory;

using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts;

/// <summary>Keys and checks the signed-in account; a changed account fails closed.</summary>
internal static class SignedInAccount
{
	internal static string Key(TaldenixAccountIdentity account) =>
		AccountNamespaces.Key(account.Broker, account.AccountId);

	internal static void RequireSame(TaldenixAccountIdentity expected, TaldenixAccountIdentity current)
	{
		// A mismatch means the account changed after sign-in.
		if (current != expected)
		{
			throw new UnauthorizedAccessException("The signed-in Harness account changed. Reload the Sessions provider.");
		}
	}
}
