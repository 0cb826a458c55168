using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>What the composer may register.</summary>
public static class ComposerNamespaces
{
    /// <summary>Whether <paramref name="value"/> is a namespace one plugin may register. Case matters: one form.</summary>
    public static bool IsValid(string? value)
    {
        // A namespace is 1 to 32 characters long; null and empty strings fail.
        if (value is not { Length: > 0 and <= 32 })
        {
            return false;
        }

        // The first character must be a lower-case letter. After that, hyphens may repeat or come
        // last, and upper case is rejected rather than folded.
        return value[0] is >= 'a' and <= 'z' && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    }

    /// <summary>Whether <paramref name="value"/> names a command the composer handles itself.</summary>
    public static bool IsBuiltIn(string? value) =>
        BuiltIn.Any(command => string.Equals(command.Name, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>The commands the composer always has, with what each one does.</summary>
    public static ImmutableArray<(string Name, string Description)> BuiltIn { get; } =
    [
        ("compact", "Summarise the conversation to free context"),
        ("export", "Save this conversation as markdown"),
        ("new", "Start another session in this project"),
        ("archive", "Put this session away, keeping its transcript"),
        ("help", "List these commands"),
        ("clear", "Discard the prompts waiting in this session"),
        ("clear all", "Clear this conversation, its work and its goal; earlier messages stay searchable"),
    ];
}
