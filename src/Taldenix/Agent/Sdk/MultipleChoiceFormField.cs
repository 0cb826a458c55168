using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Models a multiple-select choice field.
/// </summary>
public sealed record MultipleChoiceFormField(string Name, string Title, IReadOnlyList<FormChoice> Choices) : FormField(Name, Title)
{
    /// <summary>
    /// Gets the default selected values.
    /// </summary>
    public IReadOnlyList<string>? Default { get; init; }

    /// <summary>
    /// Gets the minimum number of selected values.
    /// </summary>
    public int? MinItems { get; init; }

    /// <summary>
    /// Gets the maximum number of selected values.
    /// </summary>
    public int? MaxItems { get; init; }
}
