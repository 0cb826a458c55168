using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Taldenix.Tickets.Jira;

/// <summary>Builds domain of <see cref="Ticket"/>of this assembly from a Jira issue's body, status, type, parent, labels, and links.</summary>
internal static partial class JiraMapping
{
    /// <summary>Every field an issue read returns.</summary>
    public static readonly string[] Fields = ["summary", "status", "issuetype", "parent", "labels", "description", "project", "issuelinks", "created", "updated",];

    /// <summary>Our link types to Jira's link-type names; only this many are read or written.</summary>
    private static readonly (TicketLinkType Type, string Name)[] LinkTypes =
    [
        (TicketLinkType.Blocks, "Blocks"),
        (TicketLinkType.Relates, "Relates"),
        (TicketLinkType.Duplicates, "Duplicate"),
        (TicketLinkType.Fixes, "Fixes"),
    ];

    /// <summary>A ticket from an issue's <c>fields</c> object, whatever envelope carried it.</summary>
    public static Ticket Ticket(JsonElement issue, string operation)
    {
        if (issue.ValueKind != JsonValueKind.Object || !issue.TryGetProperty("fields", out var fields)
            || fields.ValueKind != JsonValueKind.Object)
        {
            throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} returned an issue with no fields.");
        }
        // Null means no description. Adf receives the element unchecked, so a JSON null
        // description is passed on as an element.
        var description = fields.TryGetProperty("description", out var text) ? (JsonElement?)text : null;
        var sections = Adf.ToSections(description);
        var status = Object(fields, "status", operation);
        // An issue type outside the provider's set falls back to Task instead of failing. A
        // missing issuetype object still throws through Object.
        var type = KnownType(IssueTypeNameOf(issue, operation)) ?? TicketType.Task;
        var parent = fields.TryGetProperty("parent", out var value) && value.ValueKind == JsonValueKind.Object
            ? Optional(value, "key") : null;
        // Non-string entries are skipped, and a missing or non-array labels member gives no
        // labels.
        var labels = fields.TryGetProperty("labels", out var set) && set.ValueKind == JsonValueKind.Array
            ? set.EnumerateArray().Where(label => label.ValueKind == JsonValueKind.String).Select(label => label.GetString()!).ToArray()
            : [];
        return new Ticket(
            Text(issue, "key", operation),
            Text(Object(fields, "project", operation), "key", operation),
            type,
            Optional(fields, "summary") ?? "",
            Adf.ToText(description),
            sections,
            new TicketStatus(Text(status, "name", operation), Category(status)),
            parent,
            labels,
            JiraChecklist.Parse(Adf.SectionText(description, JiraChecklist.IsLabel)),
            [.. Links(fields, operation).Select(static link => link.Link)],
            Time(fields, "created", operation),
            Time(fields, "updated", operation));
    }

    /// <summary>The raw name of an issue's type, outside this provider's own set too.</summary>
    public static string IssueTypeNameOf(JsonElement issue, string operation) =>
        Optional(Object(Object(issue, "fields", operation), "issuetype", operation), "name")!;

    /// <summary>The ticket type a Jira issue type name is, or null outside this provider's set: a project's own types do not abort a read.</summary>
    public static TicketType? KnownType(string typeName) =>
        Enum.GetValues<TicketType>()
            .Where(candidate => string.Equals(IssueTypeName(candidate), typeName, StringComparison.OrdinalIgnoreCase))
            .Select(candidate => (TicketType?)candidate)
            .FirstOrDefault();

    /// <summary>The Jira issue type name a ticket type is. Not configurable: moving these names is an installed client's job, so the provider is the only thing that says them.</summary>
    public static string IssueTypeName(TicketType type) => Enum.IsDefined(type)
        ? type.ToString()
        : throw new ArgumentException($"'{type}' is not a ticket type.", nameof(type));

    /// <summary>A link type's Jira name. Not configurable, for the reason <see cref="IssueTypeName"/> states.</summary>
    public static string LinkTypeName(TicketLinkType type) => LinkTypes.FirstOrDefault(entry => entry.Type == type).Name
        ?? throw new ArgumentException($"'{type}' is not a link type.", nameof(type));

    /// <summary>Each of an issue's links Jira calls one we know: its Jira link id, and the link from this issue's side.</summary>
    public static IEnumerable<(string Id, TicketLink Link)> Links(JsonElement fields, string operation)
    {
        // A missing or non-array issuelinks member yields no links instead of failing.
        if (!fields.TryGetProperty("issuelinks", out var links))
        {
            yield break;
        }
        if (links.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }
        foreach (var link in links.EnumerateArray())
        {
            // A link with no type object fails the whole enumeration, even though links of unknown
            // types are skipped.
            var name = Optional(Object(link, "type", operation), "name")!;
            var known = LinkTypes.Where(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (known.Length == 0)
            {
                continue;
            }
            // An outward link's target is what this issue links to; an inward one's is what links to it.
            var (side, direction) = link.TryGetProperty("outwardIssue", out _)
                ? ("outwardIssue", TicketLinkDirection.Outward)
                : ("inwardIssue", TicketLinkDirection.Inward);
            // Jira link names are matched case-insensitively, and the first table entry wins, so
            // each name should appear only once in LinkTypes.
            yield return (Text(link, "id", operation),
                new TicketLink(known[0].Type, Text(Object(link, side, operation), "key", operation), direction));
        }
    }

    /// <summary>A comment, a reply recognized by Jira's reply marker and its marker stripped.</summary>
    public static TicketComment Comment(JsonElement comment, string key, string operation)
    {
        // A comment without a body reads as empty text and is not a failure. Id, author and
        // timestamps are still required.
        var body = comment.ValueKind == JsonValueKind.Object && comment.TryGetProperty("body", out var node) ? (JsonElement?)node : null;
        var text = Adf.ToText(body);
        var line = text.IndexOf('\n', StringComparison.Ordinal);
        // Only the first line is tested, and the pattern is anchored at both ends, so a marker
        // that has text after it on the same line does not count as a reply.
        var marker = ReplyMarker().Match(line < 0 ? text : text[..line]);
        var reply = marker.Success ? marker.Groups[1].Value : null;
        // A marker alone on one line leaves empty content. Otherwise the content starts after the
        // marker's newline, with further leading blank lines dropped. Without a marker the whole
        // text stays as it is.
        var content = marker.Success ? line < 0 ? "" : text[(line + 1)..].TrimStart('\n') : text;
        return new TicketComment(
            Text(comment, "id", operation),
            key,
            User(Object(comment, "author", operation), operation),
            content,
            reply,
            Time(comment, "created", operation),
            Time(comment, "updated", operation));
    }

    /// <summary>A workflow status's category, folded into <see cref="TicketStatusCategory"/>: which set a board column sits in needs neither the board nor a workflow read.</summary>
    public static TicketStatusCategory Category(JsonElement status)
    {
        if (!status.TryGetProperty("statusCategory", out var category) || category.ValueKind != JsonValueKind.Object)
        {
            return TicketStatusCategory.ToDo;
        }
        return Optional(category, "key") switch
        {
            "new" => TicketStatusCategory.ToDo,
            "indeterminate" => TicketStatusCategory.InProgress,
            "done" => TicketStatusCategory.Done,
            _ => TicketStatusCategory.ToDo,
        };
    }

    /// <summary>A child named <paramref name="name"/> that must be an object, or a protocol failure naming the operation that carried it.</summary>
    public static JsonElement Object(JsonElement parent, string name, string operation)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.Object)
        {
            throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} returned no '{name}'.");
        }
        return child;
    }

    /// <summary>An attachment's own id, filename, size, media type, and creation time from its metadata.</summary>
    public static TicketAttachment Attachment(JsonElement attachment, string operation)
    {
        return new TicketAttachment(
            attachment.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var number)
                ? number.ToString(CultureInfo.InvariantCulture) : Text(attachment, "id", operation),
            Optional(attachment, "filename") ?? "attachment",
            attachment.TryGetProperty("size", out var size) && size.TryGetInt64(out var bytes) ? bytes : 0,
            Optional(attachment, "mimeType") ?? "application/octet-stream",
            Time(attachment, "created", operation));
    }

    /// <summary>A user by account id; a name without one allows no assignment.</summary>
    public static TicketUser User(JsonElement user, string operation) => new(
        Text(user, "accountId", operation),
        Optional(user, "displayName") ?? "");

    /// <summary>A required string member, missing-or-null a protocol failure.</summary>
    public static string Text(JsonElement element, string name, string operation)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: > 0, } text)
        {
            throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} returned no '{name}'.");
        }
        return text;
    }

    /// <summary>An optional string member, null on every other reading.</summary>
    public static string? Optional(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>A required instant, Jira's offset spelled two ways, missing-or-unparsable a protocol failure.</summary>
    public static DateTimeOffset Time(JsonElement element, string name, string operation)
    {
        var text = Text(element, name, operation);
        // Jira writes "+0000" while this library writes "+00:00"; both are valid, and both are
        // what this reads.
        string[] formats = ["yyyy-MM-dd'T'HH:mm:ss.fffzzz", "yyyy-MM-dd'T'HH:mm:ss.fffK", "yyyy-MM-dd'T'HH:mm:ssK", "O"];
        // Example: "…00.000+0000" has '+' fifth from the end and ends in a digit, so a colon goes
        // before the last two digits, giving "+00:00". "Z" or "+00:00" endings fail the test and
        // pass through unchanged.
        var normalized = text.Length > 5 && (text[^5] is '+' or '-')
            && char.IsAsciiDigit(text[^1]) ? text[..^2] + ":" + text[^2..] : text;
        if (!DateTimeOffset.TryParseExact(normalized, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant))
        {
            throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} returned '{name}' as '{text}', which is not a time.");
        }
        return instant;
    }

    /// <summary>Recognizes and extracts the id from a comment's first-line reply marker; anything else is plain text.</summary>
    [GeneratedRegex(@"^Reply to comment ([0-9]+)$", RegexOptions.CultureInvariant)]
    private static partial Regex ReplyMarker();
}
