
namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// Result payload for a tool call.
/// <para>
/// Record containing messages/resources returned by executing an <see cref="LlmToolCall"/>.
/// </para>
/// </summary>
/// <param name="ToolCallId">The <see cref="LlmClientToolCall.Id"/> of the call that this result responds to.</param>
/// <param name="Output">The result of invoking the tool</param>
public sealed record LlmToolResult(string ToolCallId, LlmToolOutput Output) : LlmClientToolResult(ToolCallId)
{
    /// <summary>
    /// Initialised from the constructor parameter. The value can be replaced with an init or
    /// with-expression.
    /// </summary>
    public LlmToolOutput Output { get; init; } = Output;

    /// <summary>
    /// Deconstructs in parameter order, taking ToolCallId from the base record.
    /// </summary>
    public void Deconstruct(out string ToolCallId, out LlmToolOutput Output)
    {
        ToolCallId = this.ToolCallId;
        Output = this.Output;
    }
}
