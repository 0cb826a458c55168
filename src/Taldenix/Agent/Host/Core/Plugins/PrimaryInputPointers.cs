#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Valid <see cref="Sdk.PrimaryInputDeclaration"/> pointers and their walk.
/// </summary>
/// <remarks>
/// RFC 6901 in full, <c>/</c>-separated with <c>~0</c> and <c>~1</c>, read through
/// <see cref="JsonElement"/> with ordinal member comparison. Member names and index tokens are not one
/// namespace: <c>{"items":["0"]}</c> contains the array <c>{ "0" }</c>, which <c>"/items/0"</c> names because
/// the walk tests the element kind before it matches the token, and <c>/0</c> names neither because the root
/// is an object. Array indices are unsigned decimal with no sign, no leading zero and no zero-padding beyond a
/// single <c>0</c>, as the RFC's grammar says.
/// </remarks>
public static class PrimaryInputPointers
{
    /// <summary>A kind this host knows how to honour, with a valid pointer.</summary>
    public static bool IsValid(Sdk.PrimaryInputDeclaration? declaration)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        return declaration.Kind is Sdk.PrimaryInputKind.Guess or Sdk.PrimaryInputKind.Query && IsValid(declaration.JsonPointer);
    }

    /// <summary>An RFC 6901 pointer (empty, naming the root).</summary>
    /// <remarks>
    /// Well formed escapes and bare text. A token <i>inside a walked document</i> must also exist, but a
    /// provider may legitimately name a key its documents never carry, so that half is checked where the
    /// document is resolved rather than here.
    /// </remarks>
    public static bool IsValid(string? jsonPointer)
    {
        if (jsonPointer is null) return false;
        if (jsonPointer.Length is 0)
        {
            return true;
        }
        if (jsonPointer[0] is not '/')
        {
            return false;
        }

        for (var i = 0; i < jsonPointer.Length; i++)
        {
            // Every '~' must start '~0' or '~1'; a trailing '~' or '~2' makes the whole pointer
            // invalid.
            if (jsonPointer[i] is '~' && (i + 1 >= jsonPointer.Length || jsonPointer[i + 1] is not ('0' or '1')))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Resolves <paramref name="jsonPointer"/> into <paramref name="input"/> and yields its string.
    /// </summary>
    /// <remarks>
    /// False whenever the pointer is malformed, names a missing member or an out-of-range index, or resolves to
    /// something other than a string (a number, an object, an absent value).
    /// </remarks>
    public static bool TryReadString(JsonElement input, string jsonPointer, [NotNullWhen(true)] out string? value)
    {
        ArgumentNullException.ThrowIfNull(jsonPointer);
        value = null;
        // A default JsonElement is Undefined, and reading it would throw, so it fails up front.
        if (input.ValueKind is JsonValueKind.Undefined || !IsValid(jsonPointer))
        {
            return false;
        }

        var current = input;
        if (jsonPointer.Length > 0)
        {
            foreach (var escaped in jsonPointer[1..].Split('/'))
            {
                // Unescape after the split, and ~1 before ~0, or '~01' (the literal text ~1) becomes '/'.
                var token = escaped.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
                if (current.ValueKind is JsonValueKind.Object)
                {
                    if (!current.TryGetProperty(token, out current))
                    {
                        return false;
                    }
                }
                else if (current.ValueKind is JsonValueKind.Array)
                {
                    // TryIndex accepts no '-', so the RFC's past-the-end token never resolves; an
                    // index equal to the length fails the bounds check.
                    if (!TryIndex(token, out var index) || index >= current.GetArrayLength())
                    {
                        return false;
                    }
                    current = current[index];
                }
                else
                {
                    // A remaining token over a string, number, boolean or null cannot resolve,
                    // even when it reads as an index.
                    return false;
                }
            }
        }

        if (current.ValueKind is not JsonValueKind.String)
        {
            return false;
        }
        value = current.GetString()!;
        return true;
    }

    /// <summary>Plain decimal: <c>0</c> or a nonzero digit followed by digits, as RFC 6901 requires.</summary>
    /// <remarks>
    /// A pointer is the provider's wire format, so it is read strictly: ASCII digits only, without sign or
    /// surrounding whitespace.
    /// </remarks>
    private static bool TryIndex(string token, out int index)
    {
        index = 0;
        // "01" and "" are rejected here; the digit check also rules out the signs and whitespace
        // NumberStyles.None already refuses.
        if (token.Length is 0 || (token.Length > 1 && token[0] is '0') || !token.All(char.IsAsciiDigit))
        {
            return false;
        }
        // Digit strings too large for int, such as "99999999999", fail the parse and so fail the
        // walk.
        return int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out index);
    }
}
