// Stand-in for Jira Cloud (REST v3 through the Atlassian gateway), which can't be had here. It is an
// HttpMessageHandler: hand it to the HttpClient that JiraTicketProvider takes. It answers the site's
// public /_edge/tenant_info and the gateway's /ex/jira/{cloudId}/rest/api/3/... calls the provider
// makes for issues, comments, transitions and search, keeping the issues in memory. Only requests
// for its own site and cloud ID are answered; everything else is 404.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taldenix.Stubs.JiraCloud;

public sealed partial class JiraCloudStandIn(Uri site, string cloudId = "standin-cloud") : HttpMessageHandler
{
    private static readonly (string Name, string Category)[] Statuses = [("To Do", "new"), ("In Progress", "indeterminate"), ("Done", "done")];
    private readonly Dictionary<string, JsonObject> issues = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<JsonObject>> comments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> projectNumbers = new(StringComparer.OrdinalIgnoreCase);
    private int nextId = 10000;

    /// <summary>The requests answered, "METHOD path", for a test to read.</summary>
    public List<string> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        lock (issues)
        {
            if (uri.Host == site.Host && uri.Port == site.Port && uri.AbsolutePath == "/_edge/tenant_info")
                return Json(new JsonObject { ["cloudId"] = cloudId });
            var prefix = $"/ex/jira/{cloudId}/rest/api/3/";
            if (uri.Host != "api.atlassian.com" || !uri.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal)) return Status(HttpStatusCode.NotFound);
            // Only the scheme is checked, so any Basic credentials pass; Jira Cloud answers 401
            // for credentials it cannot verify.
            if (request.Headers.Authorization?.Scheme != "Basic") return Status(HttpStatusCode.Unauthorized);
            var path = uri.AbsolutePath[prefix.Length..].Split('/').Select(Uri.UnescapeDataString).ToArray();
            Requests.Add($"{request.Method} {string.Join('/', path)}");
            return Route(request.Method.Method, path, body as JsonObject);
        }
    }

    private HttpResponseMessage Route(string method, string[] path, JsonObject? body) => (method, path) switch
    {
        ("POST", ["issue"]) => Create(body!["fields"]!.AsObject()),
        ("GET", ["issue", var key]) => issues.TryGetValue(key, out var issue) ? Json(issue.DeepClone()) : Status(HttpStatusCode.NotFound),
        ("PUT", ["issue", var key]) => Edit(key, body!),
        ("POST", ["search", "jql"]) => Search(body!["jql"]!.GetValue<string>()),
        ("GET", ["issue", var key, "comment"]) => comments.TryGetValue(key, out var list)
            ? Json(new JsonObject { ["startAt"] = 0, ["total"] = list.Count, ["comments"] = new JsonArray([.. list.Select(c => c.DeepClone())]) })
            : Status(HttpStatusCode.NotFound),
        ("POST", ["issue", var key, "comment"]) => Comment(key, body!),
        ("GET", ["issue", var key, "transitions"]) => issues.ContainsKey(key)
            ? Json(new JsonObject { ["transitions"] = new JsonArray([.. Statuses.Select((s, i) => (JsonNode)new JsonObject { ["id"] = (11 + i).ToString(CultureInfo.InvariantCulture), ["name"] = "Move to " + s.Name, ["to"] = StatusNode(s) })]) })
            : Status(HttpStatusCode.NotFound),
        ("POST", ["issue", var key, "transitions"]) => Transition(key, body!),
        _ => Status(HttpStatusCode.NotFound),
    };

    private HttpResponseMessage Create(JsonObject fields)
    {
        var project = fields["project"]!["key"]!.GetValue<string>();
        var number = projectNumbers[project] = projectNumbers.GetValueOrDefault(project) + 1;
        var key = $"{project}-{number}";
        var id = (nextId++).ToString(CultureInfo.InvariantCulture);
        var now = Now();
        issues[key] = new JsonObject
        {
            ["id"] = id,
            ["key"] = key,
            ["fields"] = new JsonObject
            {
                ["summary"] = fields["summary"]?.DeepClone(),
                ["description"] = fields["description"]?.DeepClone(),
                ["issuetype"] = new JsonObject { ["name"] = fields["issuetype"]!["name"]!.GetValue<string>() },
                ["project"] = new JsonObject { ["key"] = project },
                ["parent"] = fields["parent"] is JsonObject parent ? new JsonObject { ["key"] = parent["key"]!.GetValue<string>() } : null,
                ["labels"] = fields["labels"]?.DeepClone() ?? new JsonArray(),
                ["status"] = StatusNode(Statuses[0]),
                ["issuelinks"] = new JsonArray(),
                ["created"] = now,
                ["updated"] = now,
            },
        };
        comments[key] = [];
        return Json(new JsonObject { ["id"] = id, ["key"] = key }, HttpStatusCode.Created);
    }

    private HttpResponseMessage Edit(string key, JsonObject body)
    {
        if (!issues.TryGetValue(key, out var issue)) return Status(HttpStatusCode.NotFound);
        var fields = issue["fields"]!.AsObject();
        if (body["fields"] is JsonObject changes)
            foreach (var (name, value) in changes.ToArray()) fields[name] = value?.DeepClone();
        if (body["update"]?["labels"] is JsonArray labelChanges)
        {
            var labels = fields["labels"]!.AsArray().Select(l => l!.GetValue<string>()).ToList();
            foreach (var change in labelChanges.OfType<JsonObject>())
            {
                if (change["add"]?.GetValue<string>() is { } add && !labels.Contains(add)) labels.Add(add);
                if (change["remove"]?.GetValue<string>() is { } remove) labels.Remove(remove);
            }
            fields["labels"] = new JsonArray([.. labels.Select(l => (JsonNode)l)]);
        }
        fields["updated"] = Now();
        return Status(HttpStatusCode.NoContent);
    }

    private HttpResponseMessage Comment(string key, JsonObject body)
    {
        if (!comments.TryGetValue(key, out var list)) return Status(HttpStatusCode.NotFound);
        var now = Now();
        var comment = new JsonObject
        {
            ["id"] = (nextId++).ToString(CultureInfo.InvariantCulture),
            ["author"] = new JsonObject { ["accountId"] = "standin-user", ["displayName"] = "Stand-in User" },
            ["body"] = body["body"]?.DeepClone(),
            ["created"] = now,
            ["updated"] = now,
        };
        list.Add(comment);
        return Json(comment.DeepClone(), HttpStatusCode.Created);
    }

    private HttpResponseMessage Transition(string key, JsonObject body)
    {
        if (!issues.TryGetValue(key, out var issue)) return Status(HttpStatusCode.NotFound);
        // Transition IDs are fixed at 11 to 13, and all three are offered from any status, the
        // current one included; in Jira Cloud both come from the project's workflow.
        var index = int.Parse(body["transition"]!["id"]!.GetValue<string>(), CultureInfo.InvariantCulture) - 11;
        if (index < 0 || index >= Statuses.Length) return Status(HttpStatusCode.BadRequest);
        issue["fields"]!["status"] = StatusNode(Statuses[index]);
        return Status(HttpStatusCode.NoContent);
    }

    /// <summary>Reads the "field = value" and "field in (...)" clauses joined by AND that the provider writes; ORDER BY is by creation.</summary>
    private HttpResponseMessage Search(string jql)
    {
        var where = jql.Split(" ORDER BY ", 2)[0];
        IEnumerable<JsonObject> found = issues.Values;
        // Text outside the recognised clauses, such as OR or other fields, is skipped, so the
        // filter widens instead of failing; Jira Cloud answers 400 for JQL it cannot parse.
        foreach (Match clause in Clause().Matches(where))
        {
            var field = clause.Groups["field"].Value;
            var values = Literal().Matches(clause.Groups["value"].Value).Select(m => m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\")).ToArray();
            found = found.Where(issue => values.Contains(FieldText(issue, field), StringComparer.OrdinalIgnoreCase));
        }
        var page = found.OrderBy(issue => issue["fields"]!["created"]!.GetValue<string>(), StringComparer.Ordinal)
            .ThenBy(issue => int.Parse(issue["id"]!.GetValue<string>(), CultureInfo.InvariantCulture));
        // Every match comes back in one page with isLast true and all fields, so paging and any
        // requested field list are ignored, unlike Jira Cloud.
        return Json(new JsonObject { ["issues"] = new JsonArray([.. page.Select(issue => issue.DeepClone())]), ["isLast"] = true });
    }

    private static string? FieldText(JsonObject issue, string field) => field switch
    {
        "project" => issue["fields"]!["project"]!["key"]!.GetValue<string>(),
        "parent" => issue["fields"]!["parent"]?["key"]?.GetValue<string>(),
        "status" => issue["fields"]!["status"]!["name"]!.GetValue<string>(),
        "issuetype" => issue["fields"]!["issuetype"]!["name"]!.GetValue<string>(),
        _ => null,
    };

    [GeneratedRegex("""(?<field>project|parent|status|issuetype) (?:=|in) (?<value>"(?:[^"\\]|\\.)*"|\((?:[^)"]|"(?:[^"\\]|\\.)*")*\))""")]
    private static partial Regex Clause();

    [GeneratedRegex("""
        "((?:[^"\\]|\\.)*)"
        """)]
    private static partial Regex Literal();

    private static JsonObject StatusNode((string Name, string Category) status) =>
        new() { ["name"] = status.Name, ["statusCategory"] = new JsonObject { ["key"] = status.Category } };

    private static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    private static HttpResponseMessage Json(JsonNode node, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(node.ToJsonString(), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Status(HttpStatusCode code) => new(code) { Content = new StringContent("") };
}
