/*
 * Expands RFC 6570 URI templates from JSON variables and tests whether a URI fits a template.
 * Expand copies literal text and hands each braced expression to ExpandExpression. That method
 * picks an Operator rule, parses each variable with VariableSpec, turns JSON values into strings
 * with Scalar, then formats them through Single, List or Map, with Encode percent-encoding the
 * result. Matches ignores variable values entirely: it turns the template into an anchored regex
 * with a lazy wildcard per expression. Malformed templates throw FormatException from Expand but
 * make Matches return false.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Taldenix.Agent.Plugins.Mcp;

internal static partial class McpUriTemplate
{
    /// <summary>
    /// Characters in this set are never percent-encoded.
    /// </summary>
    private const string Unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
    /// <summary>
    /// Characters in this set pass through unencoded only for rules with AllowReserved, which are
    /// the '+' and '#' operators.
    /// </summary>
    private const string Reserved = ":/?#[]@!$&'()*+,;=";

    /// <summary>
    /// Example: '?' gives prefix "?", separator "&amp;", named, empty suffix "=". So {?x,y} with
    /// x=1, y=2 expands to "?x=1&amp;y=2". The throwing arm is not reached from ExpandExpression,
    /// which passes only null or one of the seven listed characters.
    /// </summary>
    private static Operator For(char? op) => op switch
    {
        null => new(string.Empty, ",", false, string.Empty, false),
        '+' => new(string.Empty, ",", false, string.Empty, true),
        '#' => new("#", ",", false, string.Empty, true),
        '.' => new(".", ".", false, string.Empty, false),
        '/' => new("/", "/", false, string.Empty, false),
        ';' => new(";", ";", true, string.Empty, false),
        '?' => new("?", "&", true, "=", false),
        '&' => new("&", "&", true, "=", false),
        _ => throw new FormatException($"The URI template operator '{op}' is not supported.")
    };

    /// <summary>
    /// Example: "/a{/b}" with b="c" gives "/a/c". The first '}' after a '{' closes the expression,
    /// so a nested '{' ends up in the expression text, and VariableSpec rejects it there.
    /// </summary>
    internal static string Expand(string template, IReadOnlyDictionary<string, JsonElement> variables)
    {
        var result = new System.Text.StringBuilder();
        var copied = 0;
        while (copied < template.Length)
        {
            var start = template.IndexOf('{', copied);
            if (start < 0)
            {
                AppendLiteral(result, template[copied..]);
                break;
            }
            AppendLiteral(result, template[copied..start]);
            var end = template.IndexOf('}', start + 1);
            if (end < 0) throw new FormatException("A URI template expression is not closed.");
            ExpandExpression(result, template[(start + 1)..end], variables);
            copied = end + 1;
        }
        return result.ToString();
    }

    internal static bool Matches(string template, string uri)
    {
        var pattern = new System.Text.StringBuilder("^");
        var copied = 0;
        while (copied < template.Length)
        {
            var start = template.IndexOf('{', copied);
            if (start < 0)
            {
                pattern.Append(Regex.Escape(template[copied..]));
                break;
            }
            pattern.Append(Regex.Escape(template[copied..start]));
            var end = template.IndexOf('}', start + 1);
            if (end < 0) return false;
            pattern.Append(".*?");
            copied = end + 1;
        }
        pattern.Append('$');
        // Singleline lets the wildcards span newlines. The 100 ms timeout makes IsMatch throw
        // RegexMatchTimeoutException instead of running on. Literal parts were escaped, so
        // characters in the template text cannot act as regex syntax.
        return Regex.IsMatch(uri, pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// A variable is skipped when it is absent, null, undefined or an empty list or object. First
    /// is written before the first value actually emitted, so {?a,b} with only b set gives
    /// "?b=...". If nothing is emitted, not even the operator prefix is written.
    /// </summary>
    private static void ExpandExpression(System.Text.StringBuilder result, string expression, IReadOnlyDictionary<string, JsonElement> variables)
    {
        if (expression.Length == 0) throw new FormatException("A URI template expression is empty.");
        // Any other first character, such as '=' or '!', is read as part of the variable name,
        // where VariableSpec fails it.
        var explicitOperator = "+#./;?&".Contains(expression[0], StringComparison.Ordinal) ? expression[0] : (char?)null;
        var rule = For(explicitOperator);
        var first = true;
        foreach (var rawVariable in (explicitOperator.HasValue ? expression[1..] : expression).Split(','))
        {
            // Spaces are not trimmed, so "{a, b}" throws on " b".
            var match = VariableSpec().Match(rawVariable);
            if (!match.Success) throw new FormatException($"The URI template variable '{rawVariable}' is malformed.");
            var name = match.Groups["name"].Value;
            var explode = match.Groups["explode"].Success;
            // int.Parse cannot overflow because the regex allows at most four digits (1 to 9999).
            int? prefix = match.Groups["prefix"].Success ? int.Parse(match.Groups["prefix"].Value, CultureInfo.InvariantCulture) : null;
            if (!variables.TryGetValue(name, out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) continue;
            // A prefix such as ":3" applies only to scalar values. Lists and objects ignore it.
            var expanded = value.ValueKind switch
            {
                JsonValueKind.Array => List(name, value.EnumerateArray().Select(Scalar).ToArray(), explode, rule),
                JsonValueKind.Object => Map(name, value.EnumerateObject().Select(item => (item.Name, Scalar(item.Value))).ToArray(), explode, rule),
                _ => Single(name, Scalar(value), prefix, rule)
            };
            if (expanded is null) continue;
            result.Append(first ? rule.First : rule.Separator).Append(expanded);
            first = false;
        }
    }

    /// <summary>
    /// Truncation counts UTF-16 chars and happens before encoding, so {x:3} with "abcdef" gives
    /// "abc". The empty test sees the truncated value: {;x} with "" gives ";x", and {?x} gives
    /// "?x=".
    /// </summary>
    private static string Single(string name, string value, int? prefix, Operator rule)
    {
        if (prefix is { } maximum && value.Length > maximum) value = value[..maximum];
        var encoded = Encode(value, rule.AllowReserved);
        if (!rule.Named) return encoded;
        return value.Length == 0 ? name + rule.IfEmpty : name + "=" + encoded;
    }

    /// <summary>
    /// Returns null for an empty list so the caller skips it. With ["a","b"]: {?list} gives
    /// "?list=a,b", {?list*} gives "?list=a&amp;list=b", and {/list*} gives "/a/b".
    /// </summary>
    private static string List(string name, IReadOnlyList<string> values, bool explode, Operator rule)
    {
        if (values.Count == 0) return null;
        if (!explode)
        {
            var encoded = string.Join(",", values.Select(value => Encode(value, rule.AllowReserved)));
            return rule.Named ? name + "=" + encoded : encoded;
        }
        return string.Join(rule.Separator, values.Select(value => rule.Named
            ? value.Length == 0 ? name + rule.IfEmpty : name + "=" + Encode(value, rule.AllowReserved)
            : Encode(value, rule.AllowReserved)));
    }

    /// <summary>
    /// With {a:1,b:2}: unexploded {?keys} flattens the pairs into "?keys=a,1,b,2". Exploded
    /// {?keys*} uses the pair names as keys, giving "?a=1&amp;b=2". Under ';', an empty value
    /// yields just ";a".
    /// </summary>
    private static string Map(string name, IReadOnlyList<(string Name, string Value)> pairs, bool explode, Operator rule)
    {
        if (pairs.Count == 0) return null;
        if (!explode)
        {
            var encoded = string.Join(",", pairs.SelectMany(pair => new[] { Encode(pair.Name, rule.AllowReserved), Encode(pair.Value, rule.AllowReserved) }));
            return rule.Named ? name + "=" + encoded : encoded;
        }
        return string.Join(rule.Separator, pairs.Select(pair => rule.Named && pair.Value.Length == 0
            ? Encode(pair.Name, rule.AllowReserved) + rule.IfEmpty
            : Encode(pair.Name, rule.AllowReserved) + "=" + Encode(pair.Value, rule.AllowReserved)));
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 stays "1.50" and 1e3 stays "1e3". Nested arrays or
    /// objects, and nulls inside a list or object, throw.
    /// </summary>
    private static string Scalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => throw new FormatException("A URI template value must be a string, number or boolean, or a list or object of those.")
    };

    /// <summary>
    /// Characters outside the kept sets become uppercase %XX escapes of their UTF-8 bytes. For
    /// example, "a b" gives "a%20b" and "é" gives "%C3%A9".
    /// </summary>
    private static string Encode(string value, bool allowReserved)
    {
        var result = new System.Text.StringBuilder();
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (Unreserved.Contains(character, StringComparison.Ordinal) || (allowReserved && Reserved.Contains(character, StringComparison.Ordinal)))
            {
                result.Append(character);
            }
            else if (allowReserved && character == '%' && index + 2 < value.Length && Uri.IsHexDigit(value[index + 1]) && Uri.IsHexDigit(value[index + 2]))
            {
                result.Append(value, index, 3);
                index += 2;
            }
            else
            {
                // A surrogate pair is encoded together as one four-byte UTF-8 sequence, so an
                // emoji becomes four escapes, not two broken ones.
                var length = char.IsHighSurrogate(character) && index + 1 < value.Length ? 2 : 1;
                foreach (var @byte in System.Text.Encoding.UTF8.GetBytes(value, index, length)) result.Append('%').Append(@byte.ToString("X2", CultureInfo.InvariantCulture));
                index += length - 1;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Literal text is copied unencoded. The slices Expand passes stop before the next '{', so only
    /// a stray '}' reaches the throw.
    /// </summary>
    private static void AppendLiteral(System.Text.StringBuilder result, string literal)
    {
        foreach (var character in literal)
        {
            if (character is '{' or '}') throw new FormatException("A URI template has an unmatched brace.");
            result.Append(character);
        }
    }

    /// <summary>
    /// First precedes the first emitted value, Separator sits between values, Named adds "name=",
    /// IfEmpty follows the name for an empty value, and AllowReserved keeps reserved characters and
    /// %XX triplets.
    /// </summary>
    private sealed record Operator(string First, string Separator, bool Named, string IfEmpty, bool AllowReserved);

    /// <summary>
    /// A name is letters, digits, underscores or %XX triplets, with single dots allowed only
    /// between them. It may be followed by either '*' (explode) or ':' and a prefix length of 1 to
    /// 9999.
    /// </summary>
    [GeneratedRegex("^(?<name>(?:[A-Za-z0-9_]|%[0-9A-Fa-f]{2})(?:\\.?(?:[A-Za-z0-9_]|%[0-9A-Fa-f]{2}))*)(?:(?<explode>\\*)|:(?<prefix>[1-9][0-9]{0,3}))?$", RegexOptions.CultureInvariant)]
    private static partial Regex VariableSpec();
}
