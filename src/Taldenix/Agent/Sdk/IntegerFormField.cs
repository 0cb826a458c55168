namespace Taldenix.Agent.Sdk;

/// <summary>
/// Models an integer text input field.
/// </summary>
public sealed record IntegerFormField(string Name, string Title) : FormField(Name, Title)
{
    /// <summary>
    /// Gets the default value for the field.
    /// </summary>
    public long? Default { get; init; }

    /// <summary>
    /// Gets the minimum accepted value for the field.
    /// </summary>
    public long? Minimum { get; init; }

    /// <summary>
    /// Gets the maximum accepted value for the field.
    /// </summary>
    public long? Maximum { get; init; }
}
