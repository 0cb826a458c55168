namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// The one rule for clipped content: at most <see cref="MaxCharacters"/> characters, never torn
/// inside a surrogate pair, with the cut reported — <see cref="Show"/> notes it on the wire, a caller
/// can count on it anywhere else.
/// </summary>
public static class LongLines
{
    /// <summary>The most characters a line shows.</summary>
    public const int MaxCharacters = 2000;

    /// <summary>
    /// The visible part of <paramref name="text"/>, and whether something was cut: <paramref name="text"/>
    /// itself when <paramref name="length"/> fits, otherwise its first characters up to the limit.
    /// </summary>
    public static (string Visible, bool Cut) Cut(string text, long length)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Both checks matter: length may exceed the text when the caller kept only a prefix.
        if (length <= LongLines.MaxCharacters && text.Length <= LongLines.MaxCharacters)
        {
            return (text, false);
        }

        var length16 = Math.Min(LongLines.MaxCharacters, text.Length);
        // Ending on a high surrogate would split a pair, so the cut steps back one character, e.g.
        // 2000 to 1999.
        if (length16 > 0 && char.IsHighSurrogate(text[length16 - 1]))
        {
            length16--;
        }

        return (text[..length16], true);
    }

    /// <summary>Renders a line for the wire: <paramref name="text"/> as-is, or with the cut noted.</summary>
    public static string Show(string text, bool truncated)
    {
        ArgumentNullException.ThrowIfNull(text);
        return truncated ? text + "…" : text;
    }
}
