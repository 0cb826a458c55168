namespace Taldenix.Agent.Sdk;

/// <summary>Validates names before they become relative state path components.</summary>
public static class DataStoreNameSyntax
{
    public static bool IsValid(string? name)
    {
        // Rejects ".." and "." so a name can't climb or alias directories; e.g. "a.b-1" passes,
        // "a/b" fails.
        return !string.IsNullOrWhiteSpace(name) &&
            name.Length <= 64 &&
            name is not "." and not ".." &&
            name.All(character => char.IsAsciiLetterOrDigit(character) ||
                character is '_' or '-' or '.');
    }
}
