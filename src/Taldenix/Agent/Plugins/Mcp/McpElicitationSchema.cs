using System.Globalization;
using System.Net.Mail;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Turns the requested schema object of an elicitation request into form fields.</summary>
internal static class McpElicitationSchema
{
    private static readonly HashSet<string> Annotations = new(StringComparer.Ordinal)
        { "title", "description", "$comment" };
    private static readonly string[] Sensitive =
    [
        "password", "passwd", "passphrase", "passcode", "secret", "token", "apikey",
        "accesskey", "privatekey", "credential",
    ];
    private static readonly HashSet<(string, string)> SensitivePairs = new()
        { ("api", "key"), ("access", "key"), ("private", "key") };
    private static readonly string[] DateTimeFormats =
        ["yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'z'"];

    internal static IReadOnlyList<FormField> Parse(JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object) throw Invalid("The requested schema is not an object.");
        Allow(schema, "root", "type", "properties", "required", "$schema");
        if (!schema.TryGetProperty("type", out var root) || root.ValueKind != JsonValueKind.String
            || root.GetString() != "object") throw Invalid("The requested schema must be an object schema.");
        if (!schema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object)
            throw Invalid("The requested schema has no properties.");
        var required = new HashSet<string>(StringComparer.Ordinal);
        if (schema.TryGetProperty("required", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array) throw Invalid("The required list is not an array.");
            foreach (var item in list.EnumerateArray())
                if (item.ValueKind != JsonValueKind.String || !required.Add(item.GetString()!))
                    throw Invalid("The required list is invalid.");
        }
        var fields = new List<FormField>();
        foreach (var property in properties.EnumerateObject())
        {
            if (string.IsNullOrWhiteSpace(property.Name)) throw Invalid("A property has no name.");
            // Removing each matched name from the required set leaves only names that no property
            // defines, which the check after the loop rejects.
            var field = Field(property.Name, property.Value) with { Required = required.Remove(property.Name) };
            // A default is serialized back to JSON and run through the same check as a submitted
            // answer, so a default that breaks its own field's rules is refused up front.
            if (Default(field) is { } initial && Value(field, initial) is { } problem)
                throw Invalid($"Property '{property.Name}' has an invalid default: {problem}");
            fields.Add(field);
        }
        if (fields.Count == 0) throw Invalid("The requested schema has no properties.");
        if (required.Count > 0) throw Invalid("The required list names a property the schema does not define.");
        return fields;
    }

    private static FormField Field(string name, JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object) throw Invalid($"Property '{name}' is not a schema object.");
        var title = OptionalString(schema, "title", name) ?? name;
        var description = OptionalString(schema, "description", name);
        // Both the property name and its title are checked, so a harmless name cannot carry a
        // sensitive title past the check.
        if (IsSensitive(name) || IsSensitive(title))
            throw Invalid($"Property '{name}' asks for a password, secret or token; forms never request them.");
        if (!schema.TryGetProperty("type", out var givenType) || givenType.ValueKind != JsonValueKind.String)
            throw Invalid($"Property '{name}' must declare one primitive type.");
        var kind = givenType.GetString();
        FormField result;
        switch (kind)
        {
            // A string with enum or oneOf is a single choice; a plain string falls to the next
            // case, so case order matters here.
            case "string" when schema.TryGetProperty("enum", out _) || schema.TryGetProperty("oneOf", out _):
                Allow(schema, name, "type", "enum", "enumNames", "oneOf", "default");
                result = new ChoiceFormField(name, title, Choices(name, schema))
                {
                    Default = OptionalString(schema, "default", name),
                };
                break;
            case "string":
                Allow(schema, name, "type", "minLength", "maxLength", "format", "default");
                result = new StringFormField(name, title)
                {
                    MinLength = OptionalInt(schema, "minLength", name),
                    MaxLength = OptionalInt(schema, "maxLength", name),
                    Format = OptionalString(schema, "format", name) switch
                    {
                        null => null,
                        "email" => StringFormFormat.Email,
                        "uri" => StringFormFormat.Uri,
                        "date" => StringFormFormat.Date,
                        "date-time" => StringFormFormat.DateTime,
                        _ => throw Invalid($"Property '{name}' uses a string format forms do not support."),
                    },
                    Default = OptionalString(schema, "default", name),
                };
                break;
            case "number":
                Allow(schema, name, "type", "minimum", "maximum", "default");
                result = new NumberFormField(name, title)
                {
                    Minimum = OptionalNumber(schema, "minimum", name),
                    Maximum = OptionalNumber(schema, "maximum", name),
                    Default = OptionalNumber(schema, "default", name),
                };
                break;
            case "integer":
                Allow(schema, name, "type", "minimum", "maximum", "default");
                result = new IntegerFormField(name, title)
                {
                    Minimum = OptionalLong(schema, "minimum", name),
                    Maximum = OptionalLong(schema, "maximum", name),
                    Default = OptionalLong(schema, "default", name),
                };
                break;
            case "boolean":
                Allow(schema, name, "type", "default");
                // Case order matters: a true or false default is taken first, any other present
                // default is refused, and an absent one gives null.
                bool? initial = schema.TryGetProperty("default", out var value) switch
                {
                    _ when value.ValueKind == JsonValueKind.True => true,
                    _ when value.ValueKind == JsonValueKind.False => false,
                    true => throw Invalid($"Property '{name}' has a default that is not a boolean."),
                    false => null,
                };
                result = new BooleanFormField(name, title) { Default = initial };
                break;
            case "array":
                Allow(schema, name, "type", "items", "minItems", "maxItems", "default");
                if (!schema.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object)
                    throw Invalid($"Property '{name}' is an array without an enumerated item schema.");
                Allow(items, name, "type", "enum", "anyOf", "oneOf");
                // The item type is optional, but when present it must be the string "string".
                if (items.TryGetProperty("type", out var itemType)
                    && (itemType.ValueKind != JsonValueKind.String || itemType.GetString() != "string"))
                    throw Invalid($"Property '{name}' must enumerate string items.");
                IReadOnlyList<string>? initialItems = null;
                if (schema.TryGetProperty("default", out var defaults))
                {
                    if (defaults.ValueKind != JsonValueKind.Array || !defaults.EnumerateArray()
                        .All(item => item.ValueKind == JsonValueKind.String))
                        throw Invalid($"Property '{name}' has a default that is not a list of strings.");
                    initialItems = [.. defaults.EnumerateArray().Select(item => item.GetString()!)];
                }
                result = new MultipleChoiceFormField(name, title, Choices(name, items))
                {
                    MinItems = OptionalInt(schema, "minItems", name),
                    MaxItems = OptionalInt(schema, "maxItems", name),
                    Default = initialItems,
                };
                break;
            default:
                throw Invalid($"Property '{name}' is nested or has a type forms do not support.");
        }
        // Bounds and options are checked once the field is built, and the description is attached
        // only to a definition that passes.
        return Definition(result) is { } problem ? throw Invalid($"Property '{name}': {problem}") : result with { Description = description };
    }

    private static List<FormChoice> Choices(string name, JsonElement schema)
    {
        var options = new List<FormChoice>();
        var plain = schema.TryGetProperty("enum", out var values);
        // oneOf is looked up before anyOf, so when both are present the anyOf list is ignored.
        var titled = schema.TryGetProperty("oneOf", out var constants) || schema.TryGetProperty("anyOf", out constants);
        // Exactly one of enum or the titled constants must be present; having both or neither is
        // refused.
        if (plain == titled)
            throw Invalid($"Property '{name}' must list its options once, as enum or as titled constants.");
        if (plain)
        {
            if (values.ValueKind != JsonValueKind.Array || values.EnumerateArray().Any(value => value.ValueKind != JsonValueKind.String))
                throw Invalid($"Property '{name}' must enumerate strings.");
            string?[]? labels = null;
            if (schema.TryGetProperty("enumNames", out var names))
            {
                // enumNames must pair one to one with enum entries, because labels are taken by
                // position below.
                if (names.ValueKind != JsonValueKind.Array || names.GetArrayLength() != values.GetArrayLength()
                    || names.EnumerateArray().Any(label => label.ValueKind != JsonValueKind.String))
                    throw Invalid($"Property '{name}' has enumNames that do not match its options.");
                labels = [.. names.EnumerateArray().Select(label => label.GetString())];
            }
            // The index advances only when labels exist, keeping each label aligned with its
            // value.
            var index = 0;
            foreach (var value in values.EnumerateArray())
                options.Add(new FormChoice(value.GetString()!, labels is null ? null : labels[index++]));
            return options;
        }
        if (constants.ValueKind != JsonValueKind.Array)
            throw Invalid($"Property '{name}' must list titled constants.");
        foreach (var option in constants.EnumerateArray())
        {
            if (option.ValueKind != JsonValueKind.Object) throw Invalid($"Property '{name}' has an option that is not an object.");
            Allow(option, name, "const", "title");
            if (!option.TryGetProperty("const", out var value) || value.ValueKind != JsonValueKind.String)
                throw Invalid($"Property '{name}' has an option without a string constant.");
            options.Add(new FormChoice(value.GetString()!, OptionalString(option, "title", name)));
        }
        return options;
    }

    internal static bool IsSensitive(string text)
    {
        var words = Words(text);
        // A single word such as "apikey" matches the list, and an adjacent pair such as "api" then
        // "key" matches the pairs, so "api_key", "apiKey" and "ApiKey" are all refused.
        return words.Any(word => Sensitive.Contains(word, StringComparer.Ordinal))
            || words.Select((word, index) => (word, index)).Skip(1).Any(item => SensitivePairs.Contains((words[item.index - 1], item.word)));
    }

    private static List<string> Words(string text)
    {
        var result = new List<string>();
        var start = -1;
        // The loop runs one past the end so the final word is closed by the same boundary test.
        for (var i = 0; i <= text.Length; i++)
        {
            var letter = i < text.Length && char.IsLetter(text[i]);
            // A capital starts a new word after a lowercase letter, or inside a run of capitals
            // when a lowercase letter follows it, so "APIKey" splits into "api" and "key" and
            // "userPassword" into "user" and "password"; digits and other non-letters end a word
            // and are dropped.
            var boundary = !letter || (start >= 0 && char.IsUpper(text[i])
                && (char.IsLower(text[i - 1]) || (char.IsUpper(text[i - 1]) && i + 1 < text.Length && char.IsLower(text[i + 1]))));
            if (boundary && start >= 0)
            {
                result.Add(text[start..i].ToLowerInvariant());
                start = -1;
            }
            if (letter && start < 0) start = i;
        }
        return result;
    }

    /// <summary>
    /// Annotation keywords are allowed everywhere; any other keyword not listed by the caller
    /// rejects the whole schema.
    /// </summary>
    private static void Allow(JsonElement schema, string name, params string[] keywords)
    {
        foreach (var property in schema.EnumerateObject())
            if (!Annotations.Contains(property.Name) && !keywords.Contains(property.Name, StringComparer.Ordinal))
                throw Invalid($"Property '{name}' uses '{property.Name}', which forms do not support.");
    }

    private static string? OptionalString(JsonElement schema, string keyword, string name)
    {
        if (!schema.TryGetProperty(keyword, out var value)) return null;
        if (value.ValueKind != JsonValueKind.String) throw Invalid($"Property '{name}' has a {keyword} that is not a string.");
        return value.GetString();
    }

    private static int? OptionalInt(JsonElement schema, string keyword, string name)
    {
        if (!schema.TryGetProperty(keyword, out var value)) return null;
        // TryGetInt32 rejects fractions such as 2.5 and values beyond the int range, so bounds are
        // always whole numbers.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
            throw Invalid($"Property '{name}' has a {keyword} that is not an integer.");
        return result;
    }

    private static long? OptionalLong(JsonElement schema, string keyword, string name)
    {
        if (!schema.TryGetProperty(keyword, out var value)) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
            throw Invalid($"Property '{name}' has a {keyword} that is not an integer.");
        return result;
    }

    private static double? OptionalNumber(JsonElement schema, string keyword, string name)
    {
        if (!schema.TryGetProperty(keyword, out var value)) return null;
        // Non-finite values are refused so range comparisons stay meaningful.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result) || !double.IsFinite(result))
            throw Invalid($"Property '{name}' has a {keyword} that is not a finite number.");
        return result;
    }

    /// <summary>Validates submitted values and reports a problem for each field that fails.</summary>
    internal static IReadOnlyDictionary<string, string> Errors(
        IReadOnlyList<FormField> fields, IReadOnlyDictionary<string, JsonElement> values)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in fields)
        {
            // A field left out is an error only when it is required; present values are always
            // checked, even for optional fields.
            if (values.TryGetValue(field.Name, out var value))
            {
                if (Value(field, value) is { } problem) result[field.Name] = problem;
            }
            else if (field.Required) result[field.Name] = "A value is required.";
        }
        foreach (var key in values.Keys)
            if (!fields.Any(field => string.Equals(field.Name, key, StringComparison.Ordinal)))
                result[key] = "The form has no such field.";
        return result;
    }

    private static JsonElement? Default(FormField field) => field switch
    {
        StringFormField value when value.Default is not null => JsonSerializer.SerializeToElement(value.Default),
        NumberFormField value when value.Default is { } initial => JsonSerializer.SerializeToElement(initial),
        IntegerFormField value when value.Default is { } initial => JsonSerializer.SerializeToElement(initial),
        BooleanFormField { Default: { } initial } => JsonSerializer.SerializeToElement(initial),
        ChoiceFormField value when value.Default is not null => JsonSerializer.SerializeToElement(value.Default),
        MultipleChoiceFormField { Default: { } initial } => JsonSerializer.SerializeToElement(initial),
        _ => null,
    };

    internal static string? Value(FormField field, JsonElement value)
    {
        switch (field)
        {
            case StringFormField stringField:
                if (value.ValueKind != JsonValueKind.String) return "a string is required";
                var text = value.GetString()!;
                // Length counts Unicode scalar values, so a character outside the Basic
                // Multilingual Plane counts as 1, not as 2 UTF-16 units.
                var length = text.EnumerateRunes().Count();
                if (stringField.MinLength is { } min && length < min) return $"at least {min} characters are required";
                if (stringField.MaxLength is { } max && length > max) return $"at most {max} characters are allowed";
                return stringField.Format is { } format && !Matches(format, text) ? "the text does not match the format" : null;
            case NumberFormField numberField:
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
                    return "a number is required";
                // A comparison with a null bound is false, so a missing minimum or maximum never
                // rejects a value.
                return number < numberField.Minimum || number > numberField.Maximum ? "the number is out of range" : null;
            case IntegerFormField integerField:
                // TryGetInt64 fails on fractions such as 3.5 and on values beyond the long range,
                // and both are reported as not an integer.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var integer))
                    return "an integer is required";
                return integer < integerField.Minimum || integer > integerField.Maximum ? "the integer is out of range" : null;
            case BooleanFormField:
                return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : "a boolean is required";
            case ChoiceFormField choiceField:
                return value.ValueKind == JsonValueKind.String && choiceField.Choices.Any(option => option.Value == value.GetString())
                    ? null : "the value is not an option";
            case MultipleChoiceFormField multipleField:
                if (value.ValueKind != JsonValueKind.Array || value.EnumerateArray().Any(item =>
                    item.ValueKind != JsonValueKind.String || !multipleField.Choices.Any(option => option.Value == item.GetString())))
                    return "a value is not an option";
                var items = value.EnumerateArray().Select(item => item.GetString()!).ToArray();
                // Repeats are checked before the count, so ["a","a"] is reported as a repeat even
                // if it would break the item bounds.
                return items.Distinct(StringComparer.Ordinal).Count() != items.Length ? "an option repeats"
                    : items.Length < multipleField.MinItems || items.Length > multipleField.MaxItems ? "the number of options is out of range" : null;
            default:
                return "the field kind is not supported";
        }
    }

    private static string? Definition(FormField field) => field switch
    {
        StringFormField text when text.MinLength < 0 || text.MaxLength < 0
            || (text.MinLength is { } min && text.MaxLength is { } max && min > max) => "the length bounds are invalid",
        NumberFormField number when number.Minimum > number.Maximum => "the minimum exceeds the maximum",
        IntegerFormField integer when integer.Minimum > integer.Maximum => "the minimum exceeds the maximum",
        ChoiceFormField choice => Options(choice.Choices),
        MultipleChoiceFormField multiple => Options(multiple.Choices) is { } problem ? problem
            : multiple.MinItems < 0 || multiple.MaxItems < 0 || multiple.MinItems > multiple.MaxItems || multiple.MinItems > multiple.Choices.Count
            ? "the item bounds are invalid" : null,
        _ => null,
    };

    private static string? Options(IReadOnlyList<FormChoice> options)
    {
        if (options.Count == 0) return "a choice needs at least one option";
        // A label may be absent, but one that is present must not be blank.
        if (options.Any(option => string.IsNullOrWhiteSpace(option.Value) || option.Label is not null
            && string.IsNullOrWhiteSpace(option.Label))) return "every option needs a value and a non-empty label";
        if (options.Select(option => option.Value).Distinct(StringComparer.Ordinal).Count() != options.Count)
            return "option values repeat";
        return null;
    }

    private static bool Matches(StringFormFormat format, string text) => format switch
    {
        StringFormFormat.Email => MailAddress.TryCreate(text, out var address) && address.Address == text,
        StringFormFormat.Uri => Uri.TryCreate(text, UriKind.Absolute, out _),
        StringFormFormat.Date => DateOnly.TryParseExact(text, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
        StringFormFormat.DateTime => DateTimeOffset.TryParseExact(text, DateTimeFormats,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _),
        _ => false,
    };

    /// <summary>
    /// Every schema problem is reported to the server as invalid request parameters.
    /// </summary>
    private static McpRequestException Invalid(string message)
        => new(McpClientRequests.InvalidParams, message);
}
