using System;
using System.Text.RegularExpressions;

namespace Taldenix.OAuthBroker.Client;

/// <summary>Removes credential query and fragment values before text reaches diagnostic output.</summary>
public static partial class CredentialText
{
    /// <summary>Returns a copy of message with every present address's credential components removed.</summary>
    public static string WithoutCredentials(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return AddressPattern().Replace(message, match =>
        {
            // A non-address token is withheld when it resembles one.
            if (!Uri.TryCreate(match.Value, UriKind.Absolute, out var address))
            {
                // Replacing the whole match keeps any query text out of the output even when Uri
                // cannot parse it.
                return "<address>";
            }
            return address.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
                UriFormat.UriEscaped);
        });
    }

    // An absolute address is a scheme-led run of characters that a URL may contain; the credential a
    // query or fragment carries is then one that Uri must accept before its components are disclosed.
    [GeneratedRegex(@"[A-Za-z][A-Za-z0-9+.-]*://[^\s)""'<>]+")]
    private static partial Regex AddressPattern();
}
