namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// Request for a model to invoke a tool.
/// <para>
/// This will be returned by an <see cref="LlmClient{TStep, TOptions}"/> as part of an
/// <see cref="LlmClientToolInvokeResponse"/>.
/// </para>
/// </summary>
/// <param name="Id">The call's id - if present, this must be repeated in the tool's result</param>
/// <param name="Name">The name of the function being invoked</param>
/// <param name="ArgumentsJson">
/// The function's call parameters, serialized as a JSON object.  In schemas that expect
/// positional parameters, this is a JSON array.
/// </param>
public sealed record LlmToolCall(string Id, string Name, string ArgumentsJson) : LlmClientToolCall(Id)
{
    /// <summary>
    /// The new modifier hides a Name member inherited from LlmClientToolCall. The value comes from
    /// the constructor parameter and can be replaced with an init or with-expression.
    /// </summary>
    public new string Name { get; init; } = Name;
    public string ArgumentsJson { get; init; } = ArgumentsJson;

    /// <summary>
    /// Deconstructs in the constructor's parameter order, including the inherited Id, so (id, name,
    /// args) patterns line up.
    /// </summary>
    public void Deconstruct(out string Id, out string Name, out string ArgumentsJson)
    {
        Id = this.Id;
        Name = this.Name;
        ArgumentsJson = this.ArgumentsJson;
    }
}
