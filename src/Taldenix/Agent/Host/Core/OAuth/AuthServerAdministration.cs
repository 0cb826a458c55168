using System.Net.Http.Json;
using System.Text.Json;
using System.Web;

using Taldenix.OAuthBroker;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>
/// Action one Authorization Server account receives.
/// </summary>
public enum AuthServerAction
{
    /// <summary>
    /// Lets the account sign in.
    /// </summary>
    Approve,
    /// <summary>
    /// Refuses a pending account.
    /// </summary>
    Deny,
    /// <summary>
    /// Turns off an account.
    /// </summary>
    Disable,
}

/// <summary>
/// Collapsed account sign-in states with their next authenticated action.
/// </summary>
public enum BrokerAccountStatus
{
    /// <summary>
    /// The account has not signed in.
    /// </summary>
    SignedOut,
    /// <summary>
    /// Sign-in is waiting for a decision.
    /// </summary>
    Pending,
    /// <summary>
    /// Sign-in was approved.
    /// </summary>
    Approved,
    /// <summary>
    /// The account has been turned off.
    /// </summary>
    Disabled,
}
