/*
 * Immutable records describe a form prompt and its fields; System.Text.Json writes a "kind"
 * property on each field so that deserializing a FormField rebuilds the right concrete subclass.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

/// <summary>A multi-field structured-input prompt.</summary>
public sealed record FormPrompt(string Title, string Message, IReadOnlyList<FormField> Fields) : Prompt(Title, Message)
{
}

/// <summary>One field in a <see cref="FormPrompt" />; discriminated by concrete type.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(StringFormField), "string")]
[JsonDerivedType(typeof(NumberFormField), "number")]
[JsonDerivedType(typeof(IntegerFormField), "integer")]
[JsonDerivedType(typeof(BooleanFormField), "boolean")]
[JsonDerivedType(typeof(ChoiceFormField), "choice")]
[JsonDerivedType(typeof(MultipleChoiceFormField), "multiple-choice")]
public abstract record FormField(string Name, string Title)
{
    public string? Description { get; init; }
    /// <summary>
    /// Stays false unless set in an initializer.
    /// </summary>
    public bool Required { get; init; }
}

/// <summary>
/// Serialized with kind "string"; any new FormField subclass needs its own JsonDerivedType entry on
/// the base record to serialize polymorphically.
/// </summary>
public sealed record StringFormField(string Name, string Title) : FormField(Name, Title)
{
    public string? Default { get; init; }
    /// <summary>
    /// The length limits and Format are optional and null when unset; these records store
    /// constraints without checking them against Default or each other.
    /// </summary>
    public int? MinLength { get; init; }
    public int? MaxLength { get; init; }
    public StringFormFormat? Format { get; init; }
}
/// <summary>
/// Serialized with kind "number"; its bounds are doubles.
/// </summary>
public sealed record NumberFormField(string Name, string Title) : FormField(Name, Title)
{
    public double? Default { get; init; }
    public double? Minimum { get; init; }
    public double? Maximum { get; init; }
}
