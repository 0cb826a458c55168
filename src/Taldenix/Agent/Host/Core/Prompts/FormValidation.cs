/*
 * Validates form definitions and the values submitted against them, reporting bad values as
 * user-facing messages rather than exceptions. Check runs on a definition: it requires names and
 * titles, unique names and consistent per-kind bounds (through Definition and Options), and then
 * feeds each field's Default through Value so a seed cannot break its own field. Errors applies
 * Value to each submitted entry, then adds required-field and unknown-key errors, keyed by name.
 * Value dispatches on the concrete field type, with Bounds, Format and Matches serving its numeric
 * and string-format branches.
 */
using System.Globalization;
using System.Net.Mail;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Prompts;

/// <summary>
/// Validation of form definitions and of the values submitted for them.
/// </summary>
public static class FormValidation
{
    /// <summary>
    /// Accepted date-time shapes are seconds with zero to seven optional fraction digits, then
    /// either a numeric offset such as +02:00 or a literal Z or z. With the literal letter the text
    /// carries no offset, so AssumeUniversal at parse time treats it as UTC.
    /// </summary>
    private static readonly string[] DateTimeFormats =
    {
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'z'",
    };

    /// <summary>
    /// Rejects a malformed form definition, including a field whose default
    /// does not satisfy its own bounds.
    /// </summary>
    public static void Check(FormPrompt prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        var fields = prompt.Fields;
        // A null or empty field list is rejected before the loop, so an accepted form has at least
        // one field for Errors to walk.
        if (fields is null || fields.Count == 0)
            throw new ArgumentException("A form has at least one field.", nameof(prompt));

        var names = new HashSet<string>(StringComparer.Ordinal);

        foreach (var field in fields)
        {
            if (field is null)
                throw new ArgumentException("A form field is missing.", nameof(prompt));

            if (string.IsNullOrWhiteSpace(field.Name) || string.IsNullOrWhiteSpace(field.Title))
                throw new ArgumentException("Every field has a name and a title.", nameof(prompt));

            // HashSet.Add returns false on a repeat, and the set compares ordinally, so Name and
            // name count as distinct fields.
            if (!names.Add(field.Name))
                throw new ArgumentException($"Field names must be distinct; '{field.Name}' repeats.", nameof(prompt));

            // Definition runs before the default is checked, so Value is only applied to a field
            // whose bounds are consistent.
            var defect = Definition(field);
            if (defect is not null)
                throw new ArgumentException($"Field '{field.Name}': {defect}", nameof(prompt));

            // The default is serialized to JSON and validated like a submission; for example,
            // MinLength 3 with default ab fails with Enter at least 3 characters.
            if (Default(field) is { } seed)
            {
                var flaw = Value(field, seed);
                if (flaw is not null)
                    throw new ArgumentException($"Field '{field.Name}' has an invalid default: {flaw}", nameof(prompt));
            }
        }
    }

    /// <summary>
    /// Errors keyed by field name: every violation of a bound, every
    /// undeclared field, and every required field left blank. An empty
    /// result means the response is valid.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Errors(
        FormPrompt prompt,
        IReadOnlyDictionary<string, JsonElement> values)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(values);

        var errors = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var field in prompt.Fields)
        {
            // A key that is present is validated even for an optional field, so a JSON null sent
            // for a text field yields Enter text. Only absence counts as blank.
            if (values.TryGetValue(field.Name, out var value))
            {
                var flaw = Value(field, value);
                if (flaw is not null)
                    errors[field.Name] = flaw;
            }
            else if (field.Required)
            {
                errors[field.Name] = "A value is required.";
            }
        }

        // Submitted keys that match no field name ordinally are reported under the submitted key
        // itself, alongside any field errors.
        foreach (var key in values.Keys.Where(key => !prompt.Fields.Any(field => string.Equals(field.Name, key, StringComparison.Ordinal))))
        {
            errors[key] = "The form has no such field.";
        }

        return errors;
    }

    /// <summary>
    /// The value a blank form is seeded with, when the definition offers one.
    /// </summary>
    public static JsonElement? Default(FormField field) => field switch
    {
        StringFormField { Default: { } text } => JsonSerializer.SerializeToElement(text),
        NumberFormField { Default: { } number } => JsonSerializer.SerializeToElement(number),
        IntegerFormField { Default: { } number } => JsonSerializer.SerializeToElement(number),
        BooleanFormField { Default: { } boolean } => JsonSerializer.SerializeToElement(boolean),
        ChoiceFormField { Default: { } text } => JsonSerializer.SerializeToElement(text),
        MultipleChoiceFormField { Default: { } texts } => JsonSerializer.SerializeToElement(texts),
        _ => null,
    };

    /// <summary>
    /// Checks one value against its declared kind and bounds; null when it
    /// conforms, otherwise the violation.
    /// </summary>
    public static string? Value(FormField field, JsonElement value)
    {
        ArgumentNullException.ThrowIfNull(field);

        switch (field)
        {
            case StringFormField text:
                if (value.ValueKind != JsonValueKind.String)
                    return "Enter text.";

                // Length counts Unicode scalar values, not UTF-16 code units: an emoji outside the
                // Basic Multilingual Plane is two chars but counts as one character.
                var characters = value.GetString()!.EnumerateRunes().Count();

                if (text.MinLength is { } shortest && characters < shortest)
                    return $"Enter at least {shortest} characters.";

                if (text.MaxLength is { } longest && characters > longest)
                    return $"Enter at most {longest} characters.";

                // Format is checked only after both length bounds pass, so a too-short invalid
                // email reports the length error.
                if (text.Format is { } format && !Matches(format, value.GetString()!))
                {
                    return format switch
                    {
                        StringFormFormat.Email => "Enter an email address.",
                        StringFormFormat.Uri => "Enter an absolute URI.",
                        StringFormFormat.Date => "Enter a date as YYYY-MM-DD.",
                        _ => "Enter a date and time as YYYY-MM-DDTHH:MM:SS with an offset, such as Z.",
                    };
                }

                return null;

            case NumberFormField number:
                // The value must be a JSON number that converts to a double, and IsFinite also
                // rejects a non-finite result.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var real) || !double.IsFinite(real))
                    return "Enter a number.";
                return Bounds(real, number.Minimum, number.Maximum);

            case IntegerFormField whole:
                // TryGetInt64 fails for fractional values such as 1.5 and for integers outside the
                // Int64 range; both are reported as not a whole number.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var integral))
                    return "Enter a whole number.";
                return Bounds(integral, whole.Minimum, whole.Maximum);

            case BooleanFormField:
                return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : "Choose yes or no.";

            case ChoiceFormField choice:
                if (value.ValueKind != JsonValueKind.String || !choice.Choices.Any(option => option.Value == value.GetString()))
                    return "Choose one of the options.";
                return null;

            case MultipleChoiceFormField choices:
                // Checks run in order: first an array of known option strings, then duplicates,
                // then counts. So [a, a] under MaxItems 1 reports the duplicate rather than the
                // count.
                if (value.ValueKind != JsonValueKind.Array || value.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String || !choices.Choices.Any(option => option.Value == item.GetString())))
                    return "Choose from the options.";

                var selected = value.EnumerateArray().Select(item => item.GetString()!).ToArray();
                if (selected.Distinct(StringComparer.Ordinal).Count() != selected.Length)
                    return "Choose each option at most once.";

                if (choices.MinItems is { } least && selected.Length < least)
                    return $"Choose at least {least}.";

                if (choices.MaxItems is { } most && selected.Length > most)
                    return $"Choose at most {most}.";

                return null;

            default:
                return "The field kind is not supported.";
        }
    }

    /// <summary>
    /// Comparisons on nullable bounds are lifted, so when either side is null the comparison is
    /// false and an absent bound never triggers a rule. Arms are tried in order, and a field that
    /// passes its checks falls to the arm listing the accepted kinds. ChoiceFormField returns the
    /// Options result directly. MinItems above the option count is rejected because a submission
    /// may not repeat an option, so no valid answer could exist.
    /// </summary>
    private static string? Definition(FormField field) => field switch
    {
        StringFormField text when text.MinLength < 0 || text.MaxLength < 0 || text.MinLength > text.MaxLength
            => "The length bounds must be non-negative, and the minimum must not exceed the maximum.",
        StringFormField text when text.Format is { } format && !Enum.IsDefined(format)
            => "The format is not supported.",
        NumberFormField number when number.Minimum is { } minimum && !double.IsFinite(minimum) || number.Maximum is { } maximum && !double.IsFinite(maximum)
            => "The bounds must be finite.",
        NumberFormField number when number.Minimum > number.Maximum
            => "The minimum must not exceed the maximum.",
        IntegerFormField whole when whole.Minimum > whole.Maximum
            => "The minimum must not exceed the maximum.",
        ChoiceFormField choice => Options(choice.Choices),
        MultipleChoiceFormField choices when Options(choices.Choices) is { } reason
            => reason,
        MultipleChoiceFormField choices when choices.MinItems < 0 || choices.MaxItems < 0 || choices.MinItems > choices.MaxItems || choices.MinItems > choices.Choices.Count
            => "The item bounds must be non-negative, the minimum must not exceed the maximum, and enough options must exist.",
        StringFormField or NumberFormField or IntegerFormField or MultipleChoiceFormField or BooleanFormField => null,
        _ => "The field kind is not supported.",
    };

    private static string? Options(IReadOnlyList<FormChoice>? options)
    {
        // Both single- and multiple-choice fields use these checks. A label is optional, but one
        // that is given must not be blank; values compare ordinally, so A and a are distinct.
        if (options is null || options.Count == 0)
            return "A choice field has at least one option.";

        if (options.Any(option => option is null || string.IsNullOrWhiteSpace(option.Value) || option.Label is not null && string.IsNullOrWhiteSpace(option.Label)))
            return "Every option has a value, and a label when it names one.";

        if (options.Select(option => option.Value).Distinct(StringComparer.Ordinal).Count() != options.Count)
            return "Option values must be distinct.";

        return null;
    }

    private static string? Bounds<T>(T value, T? minimum, T? maximum) where T : struct, IComparable<T>
    {
        // Being generic over double and long lets both numeric branches share bounds and messages.
        // A value equal to a bound passes, since only strict comparisons fail.
        if (minimum is { } floor && value.CompareTo(floor) < 0)
            return $"Enter at least {Format(floor)}.";

        if (maximum is { } ceiling && value.CompareTo(ceiling) > 0)
            return $"Enter at most {Format(ceiling)}.";

        return null;
    }

    /// <summary>
    /// Invariant culture keeps the message independent of the host locale, for example 1.5 rather
    /// than 1,5.
    /// </summary>
    private static string Format<T>(T value) => Convert.ToString(value, CultureInfo.InvariantCulture)!;

    private static bool Matches(StringFormFormat format, string text) => format switch
    {
        StringFormFormat.Email => MailAddress.TryCreate(text, out var address) && address.Address == text,
        StringFormFormat.Uri => Uri.TryCreate(text, UriKind.Absolute, out _),
        StringFormFormat.Date => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
        StringFormFormat.DateTime => DateTimeOffset.TryParseExact(text, DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _),
        _ => false,
    };
}
