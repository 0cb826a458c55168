using System.Linq;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The typed contract published by one export ID.</summary>
/// <param name="Id">The stable service ID consumed by another plugin.</param>
/// <param name="Contract">The declared type-identity string of the interface.</param>
public sealed record PluginServiceExportDeclaration(string Id, string Contract)
{
    /// <summary>Rejects an <paramref name="id"/> that does not satisfy the service ID rule.</summary>
    public static void ValidateId(string id)
    {
        // The first character must be a lowercase letter, so an ID cannot start with a digit, dot
        // or hyphen; "store.v2-cache" passes, "2store" and "Store" fail.
        if (string.IsNullOrEmpty(id) || !char.IsAsciiLetterLower(id[0])
            || id.Any(character =>
                !char.IsAsciiLetterLower(character)
                && !char.IsAsciiDigit(character)
                && character is not ('-' or '.')))
        {
            throw new ArgumentException(
                $"'{id}' is not a service export ID: use lowercase letters, digits, dots and hyphens, starting with a letter.");
        }
    }
}
