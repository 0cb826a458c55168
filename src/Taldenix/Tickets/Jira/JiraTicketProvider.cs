/*
 * Implements the ticket provider operations on Jira Cloud's REST API v3, sending each HTTP request
 * through one JiraTransport and turning the JSON replies into ticket types with JiraMapping and
 * Adf. Most methods pass the key through JiraTransport.Key for the URL path but keep the raw key
 * in the operation label that errors carry. Issue creation and transitions record the affected
 * issue id in a short, lock-guarded list, and each search sends that list as reconcileIssues.
 * Paged reads stop when paging fails to converge: search throws on a repeated token, and comment
 * listing restarts when the total moves. Parent and type changes share one PUT helper that
 * attaches Move issue guidance to a 400 response.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Tickets.Jira;

/// <summary>
/// A <see cref="ITicketProvider"/> backed by Jira Cloud REST API v3. The
/// caller supplies the client.
/// </summary>
public sealed class JiraTicketProvider(HttpClient http, IJiraCredentialSource credentials, JiraTrackerOptions options) : ITicketProvider
{
    /// <summary>The guidance attached when Jira refuses a parent or type change.</summary>
    public const string MoveIssueGuidance = "Jira refused the parent or type change. Changing between sub-task and standard types, or across workflows or field configurations, needs Jira's Move issue screen.";

    /// <summary>
    /// ListCommentsAsync loops while restart &lt;= MaxCommentRestarts, so it makes at most three
    /// full reads (the first plus two restarts) before giving up with a protocol error.
    /// </summary>
    private const int MaxCommentRestarts = 2;

    /// <summary>
    /// Built from the constructor's client, credentials and options; every HTTP request this class
    /// makes goes through this one instance.
    /// </summary>
    private readonly JiraTransport _transport = new(http, credentials, options);
    private readonly JiraTrackerOptions _options = options;

    internal JiraTransport Transport => _transport;

    /// <inheritdoc />
    public async Task<Ticket> GetAsync(string key, CancellationToken cancellationToken = default) => JiraMapping.Ticket(await ReadIssueAsync(key, cancellationToken).ConfigureAwait(false), $"GET /rest/api/3/issue/{key}");

    /// <summary>
    /// Asks only for JiraMapping.Fields, the same field list the search body sends, so a single
    /// read and a search hit produce tickets from the same fields; GetAsync and ChangeTypeAsync
    /// both read through here.
    /// </summary>
    private Task<JsonElement> ReadIssueAsync(string key, CancellationToken cancellationToken) =>
        _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/issue/{JiraTransport.Key(key)}?fields={string.Join(',', JiraMapping.Fields)}", null, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<Ticket>> SearchAsync(TicketQuery query, CancellationToken cancellationToken = default) => SearchAsync(Jql.Query(query), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<Ticket>> ListChildrenAsync(string parentKey, CancellationToken cancellationToken = default)
    {
        // Called only for its check of the parent key, with its result discarded; the unescaped
        // key goes into the JQL.
        JiraTransport.Key(parentKey, nameof(parentKey));
        return SearchAsync(Jql.Children(parentKey), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TicketStatus>> ListStatusesAsync(string projectKey, CancellationToken cancellationToken = default)
    {
        // The operation label keeps the raw project key, while the request path below escapes it
        // with Uri.EscapeDataString.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectKey);
        var operation = $"GET /rest/api/3/project/{projectKey}/statuses";
        var types = await _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/project/{Uri.EscapeDataString(projectKey)}/statuses", null, cancellationToken).ConfigureAwait(false);
        // The reply is an array of issue types, each carrying its own statuses array; anything
        // other than an array is a protocol failure.
        if (types.ValueKind != JsonValueKind.Array) throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} returned no issue types.");
        var statuses = new List<TicketStatus>();
        // Issue types often share statuses, so names are deduplicated case-insensitively and the
        // first spelling and category win, in order of first appearance: a Task with "To Do" and a
        // Bug with "to do" yield one "To Do" entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Issue types with no statuses array, or a non-array one, are skipped rather than failing
        // the call.
        foreach (var type in types.EnumerateArray())
            if (type.TryGetProperty("statuses", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var entry in list.EnumerateArray())
                {
                    // A status entry without a name throws from JiraMapping.Text, labelled with
                    // this operation.
                    var name = JiraMapping.Text(entry, "name", operation);
                    if (seen.Add(name)) statuses.Add(new TicketStatus(name, JiraMapping.Category(entry)));
                }
        return statuses;
    }

    /// <summary>
    /// Token-based paging over the search endpoint; the issued set holds every token already
    /// followed, so a server that hands back an earlier token ends the loop instead of spinning.
    /// </summary>
    private async Task<IReadOnlyList<Ticket>> SearchAsync(string jql, CancellationToken cancellationToken)
    {
        // Taken once before the first page, so every page of one search sends the same reconcile
        // list even if writes are recorded meanwhile.
        var reconcile = RecentWrites();
        var tickets = new List<Ticket>();
        var issued = new HashSet<string>(StringComparer.Ordinal);
        string? token = null;
        do
        {
            // The body is rebuilt for each page because only nextPageToken differs between
            // requests.
            var body = new JsonObject { ["jql"] = jql, ["maxResults"] = _options.PageSize, ["fields"] = new JsonArray([.. JiraMapping.Fields.Select(JsonNode (field) => field)]) };
            if (token != null) body["nextPageToken"] = token;
            // The reconcileIssues key is left out entirely when nothing was written recently.
            if (reconcile.Length > 0) body["reconcileIssues"] = new JsonArray([.. reconcile.Select(JsonNode (long id) => id)]);
            var page = await _transport.SendAsync(HttpMethod.Post, "/rest/api/3/search/jql", body, cancellationToken).ConfigureAwait(false);
            if (page.ValueKind != JsonValueKind.Object || !page.TryGetProperty("issues", out var items) || items.ValueKind != JsonValueKind.Array)
                throw new TicketProviderException(TicketFailureKind.Protocol, "POST /rest/api/3/search/jql", "Jira POST /rest/api/3/search/jql returned no issues array.");
            tickets.AddRange(items.EnumerateArray().Select(issue => JiraMapping.Ticket(issue, "POST /rest/api/3/search/jql")));
            // Only a JSON true counts; a missing isLast, or false, leaves last false.
            var last = page.TryGetProperty("isLast", out var flag) && flag.ValueKind == JsonValueKind.True;
            token = JiraMapping.Optional(page, "nextPageToken");
            // Paging ends when isLast is true, whatever the token, or when there is no token and
            // no isLast field at all; isLast present but false with no token falls through to the
            // throw below.
            if (last || (token == null && !page.TryGetProperty("isLast", out _))) return tickets;
            // Traced: page one returns token t1 and the while condition adds t1; if page two
            // returns t1 again, Add fails, the loop exits and the convergence error below is
            // thrown.
            if (token == null) throw new TicketProviderException(TicketFailureKind.Protocol, "POST /rest/api/3/search/jql", "Jira POST /rest/api/3/search/jql said more pages follow and gave no token, so the result would be partial.");
        }
        while (issued.Add(token));
        throw new TicketProviderException(TicketFailureKind.Protocol, "POST /rest/api/3/search/jql", "Jira POST /rest/api/3/search/jql returned a page token it had already returned, so paging does not converge.");
    }

    /// <summary>
    /// Guards _recentWrites, since RecordWrite and RecentWrites may run on different threads at
    /// once.
    /// </summary>
    private readonly Lock _writesGate = new();
    /// <summary>
    /// Ordered oldest first, each id held once, at most ReconcileLimit entries.
    /// </summary>
    private readonly LinkedList<long> _recentWrites = new();
    private const int ReconcileLimit = 50;

    /// <summary>
    /// Remember what we wrote, so the next search can ask Jira for the
    /// current value instead of a read the projection may not have
    /// applied yet.
    /// </summary>
    internal void RecordWrite(string issueId)
    {
        // Jira documents the id as decimal; anything else is something to
        // ignore, not an error to raise after the write already happened.
        if (!long.TryParse(issueId, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return;
        // NumberStyles.None above rejects signs and surrounding whitespace, so ids such as "-5" or
        // " 12" are dropped before this point.
        lock (_writesGate)
        {
            // Removing first moves an already-recorded id to the newest end instead of letting it
            // hold two slots; with 50 ids held, a new one pushes out the oldest.
            _recentWrites.Remove(id);
            _recentWrites.AddLast(id);
            while (_recentWrites.Count > ReconcileLimit) _recentWrites.RemoveFirst();
        }
    }

    private long[] RecentWrites()
    {
        // Copies to an array under the lock, so a search enumerates a stable snapshot while later
        // writes keep changing the list.
        lock (_writesGate) return [.. _recentWrites];
    }

    /// <inheritdoc />
    /// <remarks>
    /// Create is not idempotent and is not retried. When reading the created issue back fails, the
    /// exception carries the key of the issue that was created.
    /// </remarks>
    public async Task<Ticket> CreateAsync(string projectKey, TicketType type, TicketDraft draft, CancellationToken cancellationToken = default)
    {
        // Every argument is checked before any request is sent, so a bad draft never creates an
        // issue.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectKey);
        var issueType = JiraMapping.IssueTypeName(type);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentException.ThrowIfNullOrWhiteSpace(draft.Summary, nameof(draft));
        ArgumentNullException.ThrowIfNull(draft.Description, nameof(draft));
        // Labels ride in the creation body too.
        var fields = new JsonObject
        {
            ["project"] = new JsonObject { ["key"] = projectKey },
            ["issuetype"] = new JsonObject { ["name"] = issueType },
            ["summary"] = draft.Summary,
            ["description"] = Adf.FromSections(draft.Description),
            ["labels"] = new JsonArray([.. draft.Labels.Select(JsonNode (label) => label)])
        };
        if (draft.ParentKey != null)
        {
            // The parent key is checked here, under the draft's parameter name, before it is
            // written into the body.
            JiraTransport.Key(draft.ParentKey, nameof(draft));
            fields["parent"] = new JsonObject { ["key"] = draft.ParentKey };
        }
        var created = await _transport.SendAsync(HttpMethod.Post, "/rest/api/3/issue", new JsonObject { ["fields"] = fields }, cancellationToken).ConfigureAwait(false);
        // Read outside the try: if the reply has no key, the error carries no created key because
        // none is known.
        var key = JiraMapping.Text(created, "key", "POST /rest/api/3/issue");
        try
        {
            // Inside the try, so a missing or unreadable id in the reply still reports the key of
            // the issue that was created.
            RecordWrite(JiraMapping.Text(created, "id", "POST /rest/api/3/issue"));
            return await GetAsync(key, cancellationToken).ConfigureAwait(false);
        }
        catch (TicketProviderException exception)
        {
            // Only provider failures are wrapped; other exceptions from the read-back pass through
            // without the created key.
            throw WithCreatedKey(exception, key);
        }
    }

    /// <inheritdoc />
    public async Task UpdateAsync(string key, TicketEdit edit, CancellationToken cancellationToken = default)
    {
        // Serves both as the key check and as the escaped path segment.
        var path = JiraTransport.Key(key);
        ArgumentNullException.ThrowIfNull(edit);
        // Descriptions are sent as ADF documents.
        var fields = new JsonObject();
        if (edit.Summary != null) fields["summary"] = edit.Summary;
        if (edit.Description != null) fields["description"] = Adf.FromSections(edit.Description);
        var body = new JsonObject();
        // The fields object is only sent when summary or description changed, so a label-only edit
        // leaves both untouched.
        if (fields.Count > 0) body["fields"] = fields;
        // Labels go through update operations rather than replacing the field, so labels not named
        // here stay on the issue: AddLabels ["x"] alone sends {"update":{"labels":[{"add":"x"}]}}.
        if (edit.AddLabels.Count > 0 || edit.RemoveLabels.Count > 0)
        {
            body["update"] = new JsonObject
            {
                ["labels"] = new JsonArray([
                    .. edit.AddLabels.Select(JsonNode (label) => new JsonObject { ["add"] = label }),
                    .. edit.RemoveLabels.Select(JsonNode (label) => new JsonObject { ["remove"] = label })
                ])
            };
        }
        // Rejected before any request, so an empty edit never reaches Jira.
        if (body.Count == 0) throw new ArgumentException("The edit changes nothing.", nameof(edit));
        await _transport.SendAsync(HttpMethod.Put, $"/rest/api/3/issue/{path}", body, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Sub-task and standard types, and changes across field configurations, are not reachable with
    /// this call: Jira returns 400 and points at the Move issue screen.
    /// </remarks>
    public async Task<string?> MoveAsync(string key, string? parentKey, CancellationToken cancellationToken = default)
    {
        var path = JiraTransport.Key(key);
        if (parentKey != null)
        {
            JiraTransport.Key(parentKey, nameof(parentKey));
            // Compared case-insensitively, so moving ab-1 under AB-1 is refused here.
            if (string.Equals(parentKey, key, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"{key} cannot be its own parent.", nameof(parentKey));
        }
        // Read before the ancestor walk, both to return the previous parent and to fail on a
        // missing issue before any hierarchy change.
        var issue = await GetAsync(key, cancellationToken).ConfigureAwait(false);
        if (parentKey != null)
        {
            // Walk up from the new parent: finding the issue among its
            // ancestors means the move would make a loop.
            var above = await GetAsync(parentKey, cancellationToken).ConfigureAwait(false);
            // Seeded with the new parent so a loop that returns to it is noticed on the first
            // repeat.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { above.Key };
            // Traced: for A under B under C, moving C under A reads A, hops to B, then reads B and
            // hops to C, which matches the issue and throws.
            var hop = above.ParentKey;
            while (hop != null)
            {
                if (string.Equals(hop, issue.Key, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException($"{parentKey} is under {key}, so {key} cannot move under it.", nameof(parentKey));
                // A repeat means the ancestors already loop without passing through this issue;
                // the walk stops and the move proceeds.
                if (!seen.Add(hop)) break; // Already broken elsewhere; do not guess our way out of it.
                hop = (await GetAsync(hop, cancellationToken).ConfigureAwait(false)).ParentKey;
            }
        }
        // A null parentKey sends a JSON null parent, which asks Jira to clear the parent instead
        // of setting one.
        await PutHierarchyAsync(path, new JsonObject { ["parent"] = parentKey == null ? null : new JsonObject { ["key"] = parentKey } }, cancellationToken).ConfigureAwait(false);
        // The parent the issue had before the move.
        return issue.ParentKey;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Returns the type the issue had before the change.
    /// </remarks>
    public async Task<TicketType> ChangeTypeAsync(string key, TicketType type, CancellationToken cancellationToken = default)
    {
        var path = JiraTransport.Key(key);
        var issueType = JiraMapping.IssueTypeName(type);
        string readOperation = $"GET /rest/api/3/issue/{key}";
        // Read as raw JSON rather than a mapped Ticket, so the Jira type name can be checked
        // against the known types first.
        var issue = await ReadIssueAsync(key, cancellationToken).ConfigureAwait(false);
        var current = JiraMapping.KnownType(JiraMapping.IssueTypeNameOf(issue, readOperation))
            ?? throw new ArgumentException($"{key} has a Jira issue type other than Epic, Story, Task or Bug, so its type cannot change here. Jira's Move issue screen changes it.", nameof(key));
        // No write when the type already matches; the current type is returned either way.
        if (current == type) return current;
        await PutHierarchyAsync(path, new JsonObject { ["issuetype"] = new JsonObject { ["name"] = issueType } }, cancellationToken).ConfigureAwait(false);
        return current;
    }

    /// <summary>
    /// Shared by MoveAsync and ChangeTypeAsync; only a 400 is rewritten, and every other failure
    /// passes through unchanged.
    /// </summary>
    private async Task PutHierarchyAsync(string path, JsonObject fields, CancellationToken cancellationToken)
    {
        try
        {
            await _transport.SendAsync(HttpMethod.Put, $"/rest/api/3/issue/{path}", new JsonObject { ["fields"] = fields }, cancellationToken).ConfigureAwait(false);
        }
        catch (TicketProviderException exception) when (exception.StatusCode == 400)
        {
            // Copies kind, operation, message, status, service messages and retry hint, keeps the
            // original as the inner exception and adds only the guidance.
            throw new TicketProviderException(exception.Kind, exception.Operation, exception.Message, exception.StatusCode, exception.ServiceMessages, exception.RetryAfter, exception) { Guidance = MoveIssueGuidance };
        }
    }

    /// <inheritdoc />
    public async Task LinkAsync(string key, TicketLinkType type, string otherKey, CancellationToken cancellationToken = default)
    {
        JiraTransport.Key(key);
        JiraTransport.Key(otherKey, nameof(otherKey));
        // The given key becomes the outward issue and otherKey the inward one; UnlinkAsync looks
        // the link up in that same direction.
        var body = new JsonObject
        {
            ["type"] = new JsonObject { ["name"] = JiraMapping.LinkTypeName(type) },
            ["outwardIssue"] = new JsonObject { ["key"] = key },
            ["inwardIssue"] = new JsonObject { ["key"] = otherKey }
        };
        await _transport.SendAsync(HttpMethod.Post, "/rest/api/3/issueLink", body, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task UnlinkAsync(string key, TicketLinkType type, string otherKey, CancellationToken cancellationToken = default)
    {
        var path = JiraTransport.Key(key);
        JiraTransport.Key(otherKey, nameof(otherKey));
        var name = JiraMapping.LinkTypeName(type);
        string readOperation = $"GET /rest/api/3/issue/{key}";
        const string fields = "fields=issuelinks";
        // Asks only for issuelinks, which is all the lookup below needs.
        var issue = JiraMapping.Object(await _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/issue/{path}?{fields}", null, cancellationToken).ConfigureAwait(false), "fields", readOperation);
        // Takes the first link of the same type, outward from this issue, whose other key matches
        // case-insensitively; its id is what the delete needs.
        var id = JiraMapping.Links(issue, readOperation)
            .Where(link => link.Link.Type == type && link.Link.Direction == TicketLinkDirection.Outward && string.Equals(link.Link.OtherKey, otherKey, StringComparison.OrdinalIgnoreCase))
            .Select(link => link.Id).FirstOrDefault();
        // No matching link is reported as NotFound under the read operation, and nothing is
        // deleted.
        if (id == null) throw new TicketProviderException(TicketFailureKind.NotFound, readOperation, $"{key} has no '{name}' link to {otherKey}.");
        // The link id comes from Jira's reply but is still escaped before it enters the path.
        await _transport.SendAsync(HttpMethod.Delete, $"/rest/api/3/issueLink/{Uri.EscapeDataString(id)}", null, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The value of every edit this makes is the description as Jira reads
    /// it back: the read precedes the write, the change is applied with
    /// <see cref="ChecklistRules.Apply"/>, and PUT sends the whole
    /// document, because Jira replaces a field rather than editing part
    /// of it.
    ///
    /// Only the CHECKLIST section is rewritten; everything else in the
    /// description is kept.
    /// </remarks>
    public async Task<IReadOnlyList<ChecklistItem>> ChangeChecklistAsync(string key, ChecklistChange change, CancellationToken cancellationToken = default)
    {
        var path = JiraTransport.Key(key);
        ArgumentNullException.ThrowIfNull(change);
        string readOperation = $"GET /rest/api/3/issue/{key}";
        var issue = JiraMapping.Object(await _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/issue/{path}?fields=description", null, cancellationToken).ConfigureAwait(false), "fields", readOperation);
        // An issue with no description passes a null document on, so the Adf helpers receive null
        // rather than an error being raised here.
        JsonElement? document = issue.TryGetProperty("description", out var field) ? field : null;
        // Reads the current checklist out of the section matched by JiraChecklist.IsLabel, parses
        // it, then applies the requested change to it.
        var items = ChecklistRules.Apply(JiraChecklist.Parse(Adf.SectionText(document, JiraChecklist.IsLabel)), change);
        // The rewritten section is titled CHECKLIST.
        var replacement = Adf.ReplaceSection(document, JiraChecklist.IsLabel, "CHECKLIST", JiraChecklist.Render(items));
        await _transport.SendAsync(HttpMethod.Put, $"/rest/api/3/issue/{path}", new JsonObject { ["fields"] = new JsonObject { ["description"] = replacement } }, cancellationToken).ConfigureAwait(false);
        // Returns the list as computed here, not as read back after the PUT.
        return items;
    }

    /// <summary>
    /// Appends a sentence naming the created issue to the message and sets CreatedKey, keeping
    /// every other field and the original as inner exception.
    /// </summary>
    private static TicketProviderException WithCreatedKey(TicketProviderException exception, string key) =>
        new(exception.Kind, exception.Operation, $"{exception.Message} The issue {key} was created.", exception.StatusCode, exception.ServiceMessages, exception.RetryAfter, exception) { CreatedKey = key };

    /// <inheritdoc />
    public async Task TransitionAsync(string key, string status, CancellationToken cancellationToken = default)
    {
        var path = JiraTransport.Key(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(status);
        const string fields = "fields=status";
        string readOperation = $"GET /rest/api/3/issue/{key}";
        var issue = await _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/issue/{path}?{fields}", null, cancellationToken).ConfigureAwait(false);
        // The current status is fields.status.name; a missing level throws a protocol error
        // labelled with the read operation.
        var current = JiraMapping.Text(JiraMapping.Object(JiraMapping.Object(issue, "fields", readOperation), "status", readOperation), "name", readOperation);
        // This early return also skips RecordWrite, since nothing was written.
        if (string.Equals(current, status, StringComparison.OrdinalIgnoreCase)) return; // already applied; no write to make
        string transitionsOperation = $"GET /rest/api/3/issue/{key}/transitions";
        var list = await _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/issue/{path}/transitions", null, cancellationToken).ConfigureAwait(false);
        if (list.ValueKind != JsonValueKind.Object || !list.TryGetProperty("transitions", out var entries) || entries.ValueKind != JsonValueKind.Array)
            throw new TicketProviderException(TicketFailureKind.Protocol, transitionsOperation, $"Jira {transitionsOperation} returned no transitions.");
        // Each transition needs an id and a target status name; a missing transition name becomes
        // an empty string rather than an error.
        var transitions = entries.EnumerateArray().Select(transition => new TicketTransition(
            JiraMapping.Text(transition, "id", transitionsOperation),
            JiraMapping.Optional(transition, "name") ?? "",
            JiraMapping.Text(JiraMapping.Object(transition, "to", transitionsOperation), "name", transitionsOperation))).ToArray();
        // Matches on the status the transition leads to, not on the transition's own name,
        // case-insensitively.
        var matches = transitions.Where(transition => string.Equals(transition.ToStatus, status, StringComparison.OrdinalIgnoreCase)).ToArray();
        var operation = $"POST /rest/api/3/issue/{key}/transitions";
        // There must be exactly one transition to the target status. None counts as NoTransition,
        // because the issue has moved on, and several count as AmbiguousTransition. In both cases the
        // exception lists every available transition.
        if (matches.Length != 1)
        {
            // Listed as "name -> target status", for example "Start -> In Progress", or "none"
            // when Jira offers no transitions.
            var available = transitions.Length == 0 ? "none" : string.Join(", ", transitions.Select(transition => $"{transition.Name} -> {transition.ToStatus}"));
            throw new TicketTransitionException(matches.Length == 0 ? TicketFailureKind.NoTransition : TicketFailureKind.AmbiguousTransition, operation,
                matches.Length == 0 ? $"No transition moves {key} from '{current}' to '{status}'. Available: {available}." : $"{matches.Length} transitions move {key} from '{current}' to '{status}'. Available: {available}.",
                status, current, transitions);
        }
        // Posts the id of the single match.
        await _transport.SendAsync(HttpMethod.Post, $"/rest/api/3/issue/{path}/transitions", new JsonObject { ["transition"] = new JsonObject { ["id"] = matches[0].Id } }, cancellationToken).ConfigureAwait(false);
        // The next search asks Jira to reconcile this issue, so it sees the
        // new status even before the index catches up.
        RecordWrite(JiraMapping.Text(issue, "id", readOperation));
    }

    /// <inheritdoc />
    public Task<TicketComment> CommentAsync(string key, string body, string? replyTo, CancellationToken cancellationToken = default)
    {
        JiraTransport.Key(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(body);
        // A comment with no replyTo is posted as plain ADF text.
        if (replyTo == null) return PostCommentAsync(key, Adf.FromText(body), cancellationToken);
        // The reply target is checked before it is placed in the anchor's query string.
        JiraTransport.CommentId(replyTo);
        // Jira comments take no parent id, so a reply points at the comment it answers.
        var anchor = new Uri(_options.SiteUrl, $"/browse/{key}?focusedCommentId={replyTo}");
        return PostCommentAsync(key, Adf.Reply(replyTo, anchor, body), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TicketComment>> ListCommentsAsync(string key, CancellationToken cancellationToken = default)
    {
        // When the total changes between pages, the read restarts from zero.
        var path = JiraTransport.Key(key);
        string operation = $"GET /rest/api/3/issue/{key}/comment";
        // Each pass starts from an empty list, so a restart never mixes comments from two reads.
        for (var restart = 0; restart <= MaxCommentRestarts; restart++)
        {
            var comments = new List<TicketComment>();
            // Null until the first page arrives; the first page's total becomes the yardstick for
            // the pages after it.
            int? total = null;
            var changed = false;
            var startAt = 0;
            while (total == null || startAt < total.Value)
            {
                var page = await _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/issue/{path}/comment?startAt={startAt}&maxResults={_options.PageSize}&orderBy=created", null, cancellationToken).ConfigureAwait(false);
                if (page.ValueKind != JsonValueKind.Object || !page.TryGetProperty("total", out var countField) || !countField.TryGetInt32(out var count))
                    throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} returned no 'total'.");
                // A different total on a later page means comments were added or removed mid-read;
                // the partial list is dropped and the read restarts.
                if (total != null && count != total.Value) { changed = true; break; }
                total = count;
                if (!page.TryGetProperty("comments", out var items) || items.ValueKind != JsonValueKind.Array)
                    throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} returned no comments.");
                // startAt advances by the comments actually returned, not by PageSize: with total
                // 7 and PageSize 5, pages give 5 then 2, startAt reaches 7 and the loop ends.
                var seen = 0;
                foreach (var comment in items.EnumerateArray())
                {
                    seen++;
                    comments.Add(JiraMapping.Comment(comment, key, operation));
                }
                // An empty page while startAt < total would spin this loop
                // forever; fail it as protocol instead.
                if (seen == 0 && startAt < total.Value)
                    throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} returned an empty page at {startAt} of {total}.");
                // A total of zero ends after one request with an empty list, because the
                // empty-page check needs startAt < total.
                startAt += seen;
            }
            if (!changed) return comments;
        }
        throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"The comments on {key} kept changing, and {MaxCommentRestarts} restarted reads did not converge.");
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TicketAttachment>> ListAttachmentsAsync(string key, CancellationToken cancellationToken = default)
    {
        string operation = $"GET /rest/api/3/issue/{key}";
        // Asks only for the attachment field.
        var issue = JiraMapping.Object(await _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/issue/{JiraTransport.Key(key)}?fields=attachment", null, cancellationToken).ConfigureAwait(false), "fields", operation);
        // An issue whose reply has no attachment array yields an empty list rather than an error.
        if (!issue.TryGetProperty("attachment", out var items) || items.ValueKind != JsonValueKind.Array) return [];
        return [.. items.EnumerateArray().Select(item => JiraMapping.Attachment(item, operation))];
    }

    /// <summary>
    /// Retrieve attachment metadata and its original bytes.
    /// </summary>
    public async Task<TicketAttachmentContent> ReadAttachmentAsync(string id, long maxBytes, CancellationToken cancellationToken = default)
    {
        // The id is escaped once and used for both the metadata and the content paths; the
        // operation label keeps the raw id.
        var escaped = JiraTransport.AttachmentId(id);
        var metadata = await _transport.SendAsync(HttpMethod.Get, $"/rest/api/3/attachment/{escaped}", null, cancellationToken).ConfigureAwait(false);
        var attachment = JiraMapping.Attachment(metadata, $"GET /rest/api/3/attachment/{id}");
        // The byte limit is handed to the transport, so the content is read only after the
        // metadata read has succeeded.
        var content = await _transport.ReadBytesAsync($"/rest/api/3/attachment/content/{escaped}", maxBytes, cancellationToken).ConfigureAwait(false);
        return new TicketAttachmentContent(attachment, content);
    }

    /// <inheritdoc />
    public async Task<TicketAttachment> AttachAsync(string key, string fileName, Stream content, CancellationToken cancellationToken = default)
    {
        var path = JiraTransport.Key(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(content);
        string operation = $"POST /rest/api/3/issue/{key}/attachments";
        // 16 × 1024 × 1024 = 16,777,216 bytes; the message below divides by 1024 × 1024 and
        // reports it as 16 MB.
        const long maxBytes = 16L * 1024 * 1024;
        // The read stops past the limit, so an oversized stream is refused before anything is sent.
        var bytes = await JiraTransport.ReadBoundedAsync(content, maxBytes, () => new TicketProviderException(TicketFailureKind.TooLarge, operation, $"{fileName} is larger than the {maxBytes / (1024 * 1024)} MB attachment limit, so it was not sent."), cancellationToken).ConfigureAwait(false);
        // Only the bounded byte array is sent, not the caller's stream.
        var created = await _transport.SendFileAsync($"/rest/api/3/issue/{path}/attachments", fileName, bytes, cancellationToken).ConfigureAwait(false);
        // Jira answers with an array of the attachments added; anything other than exactly one
        // entry is a protocol error.
        if (created.ValueKind != JsonValueKind.Array || created.GetArrayLength() != 1)
            throw new TicketProviderException(TicketFailureKind.Protocol, operation, $"Jira {operation} did not return the one attachment it added.");
        return JiraMapping.Attachment(created[0], operation);
    }

    private async Task<TicketComment> PostCommentAsync(string key, JsonObject document, CancellationToken cancellationToken)
    {
        // Runs the key through JiraTransport.Key again for the escaped path; both callers pass the
        // key already checked by CommentAsync.
        var path = JiraTransport.Key(key);
        return JiraMapping.Comment(await _transport.SendAsync(HttpMethod.Post, $"/rest/api/3/issue/{path}/comment", new JsonObject { ["body"] = document }, cancellationToken).ConfigureAwait(false), key, $"POST /rest/api/3/issue/{key}/comment");
    }
}
