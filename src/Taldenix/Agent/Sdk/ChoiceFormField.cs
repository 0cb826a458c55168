using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Models a single-select choice field.
/// </summary>
public sealed record ChoiceFormField(string Name, string Title, IReadOnlyList<FormChoice> Choices) : FormField(Name, Title)
{
    /// <summary>
    /// Gets the default selected value.
    /// </summary>
    public string? Default { get; init; }
}
