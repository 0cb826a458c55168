/*
 * Converts deny rules between JSON and DenyRule values in two shapes: personal rules as a bare
 * array or as single elements, and workspace files as an object with a version and a rules list.
 * Both readers go through ReadList and ReadRule, which stop at the first bad entry and return an
 * error phrase that callers place after a subject. Personal readers throw InvalidDataException
 * with it, while the workspace reader returns null and a refusal text. Writers run Validate first
 * and serialize with shared options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Permissions;

/// <summary>The personal and project-local deny rules have different storage and write semantics, but share this file format.</summary>
public sealed record PermissionRulesFile(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("rules")] IReadOnlyList<DenyRule> Rules);

/// <summary>The file format for both personal and workspace deny rules.</summary>
public static class PermissionRules
{
    public const int Version = 2;

    /// <summary>
    /// Effects are written as camelCase names and nulls are omitted; ReadRule parses effect names
    /// case-insensitively, so written rules read back.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    /// <summary>Parses the personal rules, which have no file envelope.</summary>
    public static IReadOnlyList<DenyRule> ReadPersonal(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Malformed JSON throws JsonException here; only structural problems become
        // InvalidDataException.
        using var document = JsonDocument.Parse(json);
        return ReadList(document.RootElement, out var error)
               ?? throw new InvalidDataException($"Personal rules {error}.");
    }

    /// <summary>Parses workspace deny rules written by files and returns why a file is unusable.</summary>
    public static IReadOnlyList<DenyRule>? ReadWorkspace(string json, string path, out string? refused)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        refused = null;

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            refused = $"{path} is not a rules object, so it was not used.";
            return null;
        }

        // A missing version, a non-number or a number that is not an Int32 all become 0, e.g.
        // "version": "2" or 2.5 gives 0 and the "does not say which format" refusal.
        var version = root.TryGetProperty("version", out var value)
                      && value.ValueKind == JsonValueKind.Number
                      && value.TryGetInt32(out var number)
            ? number
            : 0;
        if (version != Version)
        {
            refused = version == 0
                ? $"{path} does not say which format it is in, so it was not used."
                : $"{path} is in format {version} and this version of Taldenix reads format {Version}, so it was not used.";
            return null;
        }
        // A rules property that is present but not an array is refused inside ReadList instead,
        // with the same wording.
        if (!root.TryGetProperty("rules", out var list))
        {
            refused = $"{path} does not contain a rules list, so it was not used.";
            return null;
        }

        var rules = ReadList(list, out var problem);
        // The problem phrase is built to follow the path, e.g. "x.json contains the unknown effect
        // 'foo', so it was not used."
        if (rules is null) refused = $"{path} {problem}, so it was not used.";
        return rules;
    }

    public static string WritePersonal(IReadOnlyList<DenyRule> rules)
    {
        Validate(rules);
        return JsonSerializer.Serialize(rules, Options);
    }

    public static JsonElement WritePersonalRule(DenyRule rule)
    {
        // The single rule is wrapped in a collection so it gets the same checks as a whole list.
        Validate([rule]);
        return JsonSerializer.SerializeToElement(rule, Options);
    }

    public static DenyRule ReadPersonalRule(JsonElement item)
    {
        return ReadRule(item, out var error)
               ?? throw new InvalidDataException($"Personal rule {error}.");
    }

    private static List<DenyRule>? ReadList(JsonElement list, out string? error)
    {
        error = null;
        if (list.ValueKind != JsonValueKind.Array)
        {
            error = "does not contain a rules list";
            return null;
        }

        var rules = new List<DenyRule>();
        foreach (var item in list.EnumerateArray())
        {
            var rule = ReadRule(item, out error);
            // One bad rule rejects the whole list; a partial list is never returned.
            if (rule is null) return null;
            rules.Add(rule);
        }
        return rules;
    }

    private static DenyRule? ReadRule(JsonElement rule, out string? error)
    {
        error = null;
        if (rule.ValueKind != JsonValueKind.Object)
        {
            error = "contains a rule that is not an object";
            return null;
        }

        ToolEffect? effect = null;
        // A missing or null effect leaves the rule without an effect, which Validate also accepts.
        if (rule.TryGetProperty("effect", out var effectElement) && effectElement.ValueKind != JsonValueKind.Null)
        {
            if (effectElement.ValueKind != JsonValueKind.String)
            {
                error = "contains a rule with an invalid effect";
                return null;
            }
            var text = effectElement.GetString();
            // Enum.TryParse also accepts numeric text such as "7" and comma-separated names;
            // IsDefined rejects any result that is not a declared member.
            if (!Enum.TryParse(text, ignoreCase: true, out ToolEffect parsed) || !Enum.IsDefined(parsed))
            {
                error = $"contains the unknown effect '{text}'";
                return null;
            }
            effect = parsed;
        }

        string? match = null;
        if (rule.TryGetProperty("match", out var matchElement) && matchElement.ValueKind != JsonValueKind.Null)
        {
            if (matchElement.ValueKind != JsonValueKind.String)
            {
                error = "contains a rule with an invalid match";
                return null;
            }
            match = matchElement.GetString();
        }

        // An empty or whitespace match is stored as null, so it is treated the same as no match.
        return new DenyRule(effect, string.IsNullOrWhiteSpace(match) ? null : match);
    }

    internal static void Validate(IReadOnlyList<DenyRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Rejects null entries and effects outside the declared members, such as a value cast from
        // an unknown integer.
        if (rules.Any(rule => rule is null || rule.Effect is { } effect && !Enum.IsDefined(effect)))
            throw new ArgumentException("Invalid permission rule.", nameof(rules));
    }

    /// <summary>
    /// Writes only the current format version, creating the parent directory when the path has one,
    /// and replaces any existing file.
    /// </summary>
    public static async Task WriteAsync(string path, PermissionRulesFile rules,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(rules);
        if (rules.Version != Version) throw new ArgumentException("Unsupported permission rule version.", nameof(rules));
        Validate(rules.Rules);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(rules, Options),
            cancellationToken).ConfigureAwait(false);
    }
}
