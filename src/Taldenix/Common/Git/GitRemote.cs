using System.Text.RegularExpressions;

namespace Taldenix.Common.Git;

/// <summary>
/// Remote URLs, with the pattern that finds the credentials they may carry.
/// </summary>
public static partial class GitRemote
{
    #region Display

    /// <summary>Credentials delimited by the scheme and the authority's end — the one place an
    /// <c>@</c> can belong to a user rather than to the repository's location.</summary>
    [GeneratedRegex(@"([A-Za-z][A-Za-z0-9+.-]*://)[^/\s']*@")]
    internal static partial Regex CredentialsMatcher();

    #endregion
}
