/*
 * Three states an external authentication check reports: not installed, signed out, signed in.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal enum ExternalAuthenticationState
{
    NotInstalled,
    SignedOut,
    SignedIn
}
