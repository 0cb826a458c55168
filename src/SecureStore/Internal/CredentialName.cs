namespace SecureStore.Internal;

/// <summary>The one rule every store applies to a secret's name.</summary>
internal static class CredentialName
{
    /// <summary>Returns the name as stored; a null, empty or blank name, or one with control characters, is refused.</summary>
    internal static string Normalize(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var trimmed = name.Trim();
        foreach (var c in trimmed)
        {
            if (char.IsControl(c))
            {
                throw new ArgumentException("A credential name cannot hold control characters.", nameof(name));
            }
        }

        return trimmed;
    }
}
