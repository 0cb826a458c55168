/*
 * Holds the editable answers for one form prompt and turns them into a reply. The constructor
 * fills four dictionaries with each field's default, grouped by field kind. The UI changes these
 * dictionaries directly or through Choose. Submit parses the text inputs, encodes every non-empty
 * answer as JSON under the field name, and then runs FormValidation over the result. It returns an
 * accepted reply only when neither parsing nor validation reported an error.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>Mutable answer state for one outstanding prompt. Every initial
/// value is its field's declared default; Submit validates the complete answer
/// through the same validator as persisted prompt retrieval, so Accept is
/// enabled exactly when the answer would validate.</summary>
public sealed class PromptFormDraft {
    private readonly FormPrompt form;

    /// <summary>
    /// Raw text for string, number and integer fields, parsed only in Submit.
    /// </summary>
    public Dictionary<string, string> Texts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> Flags { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// The single value picked for each choice field.
    /// </summary>
    public Dictionary<string, string> Picked { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// The selected values for each multiple-choice field.
    /// </summary>
    public Dictionary<string, HashSet<string>> Chosen { get; } = new(StringComparer.Ordinal);

    /// <summary>Errors from the last failed Submit, keyed by offending field.</summary>
    public IReadOnlyDictionary<string, string> Errors { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Fields of a kind not matched below get no entry, and Submit skips them the same way.
    /// </summary>
    public PromptFormDraft(FormPrompt form) {
        ArgumentNullException.ThrowIfNull(form);
        this.form = form;
        foreach (var field in form.Fields) {
            switch (field) {
                case StringFormField s:
                    Texts[field.Name] = s.Default ?? string.Empty;
                    break;
                case NumberFormField n:
                    // Uses the round-trip format with the invariant culture, so Submit's invariant
                    // parse reads back the same value.
                    Texts[field.Name] = n.Default?.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                        ?? string.Empty;
                    break;
                case IntegerFormField i:
                    Texts[field.Name] = i.Default?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case BooleanFormField b:
                    Flags[field.Name] = b.Default ?? false;
                    break;
                case ChoiceFormField c:
                    Picked[field.Name] = c.Default;
                    break;
                case MultipleChoiceFormField m:
                    // Copies the defaults into a new set, so later toggles never change the
                    // field's declared default, and duplicate defaults collapse into one.
                    Chosen[field.Name] = [.. m.Default ?? []];
                    break;
            }
        }
    }

    /// <summary>Toggles one multiple-choice checkbox.</summary>
    public void Choose(string field, string choice, bool selected) {
        // An unknown field name throws KeyNotFoundException. Adding a value that is already
        // present does nothing.
        if (selected) Chosen[field].Add(choice);
        else Chosen[field].Remove(choice);
    }

    /// <summary>Validates the whole form as a reply. On success every input is
    /// encoded under its field's id; otherwise Errors carries the per-field
    /// messages and null is returned.</summary>
    public FormReply? Submit() {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in form.Fields) {
            var name = field.Name;
            switch (field) {
                case StringFormField s:
                    // Empty text is left out of values, so FormValidation decides whether a
                    // missing answer is an error.
                    if (Texts[name].Length > 0) values[name] = JsonSerializer.SerializeToElement(Texts[name]);
                    break;
                case NumberFormField:
                    var text = Texts[name].Trim();
                    if (text.Length == 0) break;
                    // Float style accepts exponents, so "1e3" gives 1000. IsFinite rejects "NaN",
                    // "Infinity" and overflows such as "1e400".
                    if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var number)
                        && double.IsFinite(number))
                        values[name] = JsonSerializer.SerializeToElement(number);
                    else errors[name] = "Enter a number.";
                    break;
                case IntegerFormField:
                    var whole = Texts[name].Trim();
                    if (whole.Length == 0) break;
                    // Only a leading sign is allowed, so "-12" passes, but "1.0", "1,000" and
                    // values outside the long range fail.
                    if (long.TryParse(whole, System.Globalization.NumberStyles.AllowLeadingSign,
                            System.Globalization.CultureInfo.InvariantCulture, out var integer))
                        values[name] = JsonSerializer.SerializeToElement(integer);
                    else errors[name] = "Enter a whole number.";
                    break;
                case BooleanFormField:
                    // Booleans are always sent, even when unchanged from their default.
                    values[name] = JsonSerializer.SerializeToElement(Flags[name]);
                    break;
                case ChoiceFormField:
                    if (Picked[name] is { } choice) values[name] = JsonSerializer.SerializeToElement(choice);
                    break;
                case MultipleChoiceFormField multiple:
                    if (Chosen[name].Count > 0)
                        values[name] = JsonSerializer.SerializeToElement(
                            multiple.Choices.Select(option => option.Value).Where(Chosen[name].Contains).ToArray());
                    break;
            }
        }

        // TryAdd keeps the parse message when the validator also reports that field.
        foreach (var (key, message) in FormValidation.Errors(form, values))
            errors.TryAdd(key, message);
        // Replaced on every Submit, so a successful Submit clears earlier errors.
        Errors = errors;
        return errors.Count == 0 ? new FormReply(FormOutcome.Accepted, values) : null;
    }
}
