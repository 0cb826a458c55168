namespace Taldenix.Agent.Sdk;

/// <summary>
/// Models a boolean toggle field.
/// </summary>
public sealed record BooleanFormField(string Name, string Title) : FormField(Name, Title)
{
    /// <summary>
    /// Gets the default value for the field.
    /// </summary>
    public bool? Default { get; init; }
}
