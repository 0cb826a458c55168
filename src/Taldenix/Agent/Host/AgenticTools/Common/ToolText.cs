namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Prose with references to its plugin's tools. Clauses that render nothing for the given tools
/// are left out.
/// </summary>
public sealed record ToolText(IReadOnlyList<ToolClause> Clauses)
{
    public static ToolText Literal(string text) => new([ToolClause.Literal(text)]);

    public string Render(GroupTools tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // OfType<string> drops clauses that render null, and the rest are joined with single
        // spaces. Unlike WorkflowGuidance.Block, there is no length cap here.
        return string.Join(' ', Clauses.Select(clause => clause.Render(tools)).OfType<string>());
    }
}
