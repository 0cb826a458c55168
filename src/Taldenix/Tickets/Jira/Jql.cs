/*
 * Builds Jira query language text from a ticket query or a parent key. Query rejects a blank
 * project or status and joins one clause for each filter that is set with AND. Both builders end
 * with the same created-then-key ordering, and every value passes through Literal.
 */
namespace Taldenix.Tickets.Jira;

internal static class Jql
{
    public static string Query(TicketQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentException.ThrowIfNullOrWhiteSpace(query.ProjectKey, nameof(query));
        if (query.Statuses.Any(static status => string.IsNullOrWhiteSpace(status)))
            throw new ArgumentException("A ticket query has a blank status.", nameof(query));

        List<string> parts = [$"project = {Literal(query.ProjectKey)}"];
        if (query.Statuses.Count > 0)
            parts.Add($"status in ({string.Join(", ", query.Statuses.Select(Literal))})");
        if (query.Types.Count > 0)
            parts.Add(Types(query.Types));
        if (query.ParentKey is not null)
        {
            JiraTransport.Key(query.ParentKey, nameof(query));
            parts.Add($"parent = {Literal(query.ParentKey)}");
        }
        // Blank or whitespace-only text adds no clause; otherwise the same quoted term is matched
        // against both summary and description.
        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            string term = Literal(query.Text);
            parts.Add($"(summary ~ {term} OR description ~ {term})");
        }

        return string.Join(" AND ", parts) + " ORDER BY created ASC, key ASC";
    }

    public static string Children(string parentKey) => $"parent = {Literal(parentKey)} ORDER BY created ASC, key ASC";

    public static string Literal(string value)
    {
        // Backslashes are escaped before quotes, so the backslash added in front of a quote is not
        // doubled again: a"b becomes "a\"b".
        return "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    private static string Types(IReadOnlyList<TicketType> types)
    {
        // Task is matched as any issue type outside the other mapped names, ORed with the named
        // types. For example, Bug plus Task gives (issuetype in (Bug's name) OR issuetype not in
        // (names of Epic, Story, Bug)).
        string[] typed = [..Enum.GetValues<TicketType>().Where(type => type != TicketType.Task).Select(JiraMapping.IssueTypeName).Select(Literal)];
        string[] named = [..types.Distinct().Select(JiraMapping.IssueTypeName).Where(name => name != "Task").Select(Literal)];
        List<string> alternatives = [];
        if (named.Length > 0) alternatives.Add($"issuetype in ({string.Join(", ", named)})");
        if (types.Contains(TicketType.Task)) alternatives.Add($"issuetype not in ({string.Join(", ", typed)})");
        return alternatives.Count == 1 ? alternatives[0] : "(" + string.Join(" OR ", alternatives) + ")";
    }
}
