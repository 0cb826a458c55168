/*
 * Appends a plugin group's guidance to each turn's instructions. ApplyAsync narrows the turn's
 * available tools to the group's default workflow tools via GroupTools.From. Block then renders
 * the clauses against that set, joining them with spaces within MaximumLength. When none of the
 * group's tools is available, the handler returns null instead of a result.
 */
using System.Text;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Delivers a tool plugin's guidance as a turn context handler, appended to the turn's
/// instructions.
/// </summary>
public sealed class WorkflowGuidance(ToolImplementation group, IReadOnlyList<ToolClause> clauses)
    : IAgentTurnContextHandler
{
    /// <summary>The handler's stable cross-version identity.</summary>
    public const string HandlerId = "workflow-guidance";

    /// <summary>Bounds the appended block.</summary>
    public const int MaximumLength = 1500;

    private readonly IReadOnlyList<ToolClause> clauses = clauses
        ?? throw new ArgumentNullException(nameof(clauses));

    public ValueTask<AgentTurnContextResult?> ApplyAsync(
        AgentTurnContext turn,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(turn);
        GroupTools tools = GroupTools.From(turn.AvailableTools, group);
        if (tools.Tools.Count == 0)
        {
            return ValueTask.FromResult<AgentTurnContextResult?>(null);
        }

        string block = Block(tools);
        return ValueTask.FromResult<AgentTurnContextResult?>(new AgentTurnContextResult(
            turn.Instructions.Length == 0 ? block : turn.Instructions + "\n\n" + block));
    }

    public string Block(GroupTools tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        StringBuilder block = new();
        foreach (ToolClause clause in clauses)
        {
            string? rendered = clause.Render(tools);
            if (rendered == null)
            {
                continue;
            }

            // The +1 counts the joining space, and stopping at the first clause that doesn't fit
            // keeps clauses in order rather than skipping to a shorter later one; with 1490
            // characters built, a 10-character clause needs 1501 and ends the block.
            if (block.Length + rendered.Length + 1 > MaximumLength)
            {
                break;
            }

            if (block.Length > 0)
            {
                block.Append(' ');
            }

            block.Append(rendered);
        }

        return block.ToString();
    }
}
