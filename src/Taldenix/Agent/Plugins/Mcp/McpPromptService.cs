/*
 * Builds per-session catalogs of the MCP prompts that a conversation owner's servers advertise,
 * and expands a chosen prompt into a prepared prompt for the composer or for commands. The catalog
 * is rebuilt on every call from the live server list, and its revision is a hash over server
 * identities and prompt definitions, so callers holding a stale revision can be detected.
 * ExpandAsync is the shared path: it validates the supplied arguments, optionally asks the user
 * for missing required ones, connects if needed, fetches the prompt and projects it. ExecuteAsync
 * then lists the catalog, places the result into the session draft through PrepareAsync, or queues
 * it through SendAsync.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The servers delegate is invoked on each catalog build, so every method sees the server list as
/// it is at that moment rather than a cached copy.
/// </summary>
internal sealed class McpPromptService(
    string featureId,
    Func<IReadOnlyCollection<McpPromptServer>> servers,
    IMcpPromptSessions sessions,
    IPrompts prompts,
    McpCompletions completions) : IComposerCommandSource
{
    internal const string Namespace = "mcp";

    /// <summary>
    /// Servers are sorted by display name with ordinal comparison, so the fingerprint, the entry
    /// order and which duplicate wins stay stable between calls with the same servers.
    /// </summary>
    internal McpPromptCatalog Catalog(ConversationOwner owner)
    {
        var advertisedServers = servers()
            .Where(server => server.Owner == owner)
            .OrderBy(server => server.DisplayName, StringComparer.Ordinal)
            .ToArray();
        var fingerprint = new StringBuilder();
        var entries = new List<McpPromptEntry>();
        // Keys are the joined words, compared ignoring case, so "Git review" and "git Review"
        // collide and only the first one kept (by display name order) survives.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var server in advertisedServers)
        {
            var catalogs = server.Catalogs();
            // The fingerprint covers every advertised prompt definition, including ones skipped
            // below, so any change in a server's prompt list changes the revision.
            fingerprint.Append(server.Key).Append(':').Append(server.Instance).Append(':')
                .Append(JsonSerializer.Serialize(catalogs.Prompts.Items.Select(prompt => prompt.Definition)))
                .Append('\n');
            // The plain name is used unless another owned server has the same name ignoring case;
            // then the display name is used instead. For example, two servers named "git" with
            // display names "git work" and "git home" become "git-work" and "git-home".
            var serverWord = Word(advertisedServers.Count(other => string.Equals(other.Name, server.Name, StringComparison.OrdinalIgnoreCase)) > 1
                ? server.DisplayName
                : server.Name);
            foreach (var prompt in catalogs.Prompts.Items)
            {
                // A prompt is left out entirely if any of its argument names contains whitespace
                // or '='.
                if (prompt.Arguments.Any(argument => argument.Name.Any(character => char.IsWhiteSpace(character) || character == '=')))
                {
                    continue;
                }

                IReadOnlyList<string> words = [serverWord, Word(prompt.Name)];
                // A later prompt whose words collide with an earlier entry is dropped without
                // notice.
                if (!seen.Add(string.Join(' ', words)))
                {
                    continue;
                }

                // The id is the server key, a slash and the prompt name. Later lookups by id use
                // ordinal equality against this value.
                entries.Add(new McpPromptEntry(server.Key + "/" + prompt.Name, words, server, prompt));
            }
        }

        // The revision is the first 32 lowercase hex digits (128 bits) of SHA-256 over the UTF-8
        // fingerprint. With no servers the fingerprint is empty and the hash is still produced.
        return new McpPromptCatalog(
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint.ToString()))).Substring(0, 32),
            entries);
    }

    /// <summary>
    /// Trims the value and turns each run of whitespace into one hyphen, so "  code  review "
    /// becomes "code-review".
    /// </summary>
    private static string Word(string value) => System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"\s+", "-");

    /// <summary>
    /// Joins the server instance, the catalog epoch and the prompts revision with dots. ExpandAsync
    /// passes the catalogs obtained after any reconnect.
    /// </summary>
    private static string PromptRevision(McpPromptServer server, McpRuntimeCatalogs catalogs) =>
        $"{server.Instance}.{catalogs.Epoch}.{catalogs.Prompts.Revision}";

    /// <summary>
    /// The session id becomes the conversation owner, so only servers owned by that session appear.
    /// An argument's description falls back to its title when absent.
    /// </summary>
    public ValueTask<ComposerCatalog> GetCatalogAsync(ComposerScope scope, CancellationToken cancellationToken)
    {
        var catalog = Catalog(new ConversationOwner(scope.SessionId));
        var revision = catalog.Revision;
        List<ComposerEntry> entries = [];
        entries.AddRange(catalog.Entries.Select(entry => new ComposerEntry(
            entry.Id,
            entry.Words,
            Describe(entry),
            [.. entry.Prompt.Arguments.Select(argument => new ComposerArgument(argument.Name, argument.Description ?? argument.Title, argument.Required))])));
        return ValueTask.FromResult(new ComposerCatalog(
            revision,
            entries));
    }

    /// <summary>
    /// A prompt described as "Summarize" on server "Docs" yields "Summarize (Docs)". With neither
    /// description nor title it yields "Prompt from Docs".
    /// </summary>
    private static string Describe(McpPromptEntry entry) =>
        (entry.Prompt.Description ?? entry.Prompt.Title) is { } description
            ? description + " (" + entry.Server.DisplayName + ")"
            : "Prompt from " + entry.Server.DisplayName;

    public async ValueTask<ComposerCompletion> CompleteAsync(ComposerCompletionRequest request, CancellationToken cancellationToken)
    {
        var catalog = Catalog(new ConversationOwner(request.Scope.SessionId));
        // Completion only runs when the caller's catalog revision is current, the entry still
        // exists and the argument name matches exactly. In any other case an empty result is
        // returned instead of an error.
        if (catalog.Revision == request.CatalogRevision
            && catalog.Entries.FirstOrDefault(entry => entry.Id == request.EntryId) is { } entry
            && entry.Prompt.Arguments.Any(argument => argument.Name == request.ArgumentName))
        {
            var completion = await completions.CompleteAsync(
                    entry.Server,
                    McpCompletionReference.Prompt(entry.Prompt.Name),
                    request.ArgumentName,
                    request.Value,
                    request.Arguments,
                    cancellationToken)
                .ConfigureAwait(false);
            // Timeouts and failures become exceptions carrying the server's message. Any other
            // status yields an empty completion.
            return completion.Status switch
            {
                McpCompletionStatus.Completed => new ComposerCompletion(completion.Values, completion.HasMore),
                McpCompletionStatus.TimedOut => throw new TimeoutException(completion.Message),
                McpCompletionStatus.Failed => throw new InvalidOperationException(completion.Message),
                _ => new ComposerCompletion([], false)
            };
        }

        return new ComposerCompletion([], false);
    }

    /// <summary>
    /// Expansion runs with gather off, so a missing required argument comes back as a message
    /// rather than opening a question prompt.
    /// </summary>
    public async ValueTask<ComposerInvocationResult> InvokeAsync(ComposerInvocation request, CancellationToken cancellationToken)
    {
        var expansion = await ExpandAsync(
                new ConversationOwner(request.Scope.SessionId),
                request.EntryId,
                request.Arguments,
                request.Scope.ProjectId,
                gather: false,
                cancellationToken)
            .ConfigureAwait(false);
        return new ComposerInvocationResult(expansion.Prompt, expansion.Message);
    }

    internal async Task<McpPromptExpansion> ExpandAsync(
        ConversationOwner owner,
        string entryId,
        IReadOnlyDictionary<string, string> supplied,
        Guid? projectId,
        bool gather,
        CancellationToken cancellationToken)
    {
        // The entry is looked up in a freshly built catalog, so an id from an older listing fails
        // here if its server or prompt has since gone.
        var entry = Catalog(owner).Entries.FirstOrDefault(item => item.Id == entryId);
        if (entry is null)
        {
            return new McpPromptExpansion(
                null,
                "This MCP prompt is no longer offered. Pick one from the current list.");
        }

        var prompt = entry.Prompt;
        var server = entry.Server.DisplayName;
        // Any supplied name that matches no declared argument (ordinal comparison) rejects the
        // whole request, naming the first such name found.
        if (supplied.Keys.FirstOrDefault(name => prompt.Arguments.All(argument => argument.Name != name)) is { } unknown)
        {
            return new McpPromptExpansion(null, $"The prompt '{prompt.Name}' from {server} has no argument '{unknown}'.");
        }

        // Empty values are dropped, so an empty string for a required argument counts as missing
        // below.
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in supplied)
        {
            if (!string.IsNullOrEmpty(value))
            {
                arguments[name] = value;
            }
        }

        var required = prompt.Arguments.Where(argument => argument.Required && !arguments.ContainsKey(argument.Name)).ToArray();
        if (required.Length > 0)
        {
            if (!gather)
            {
                return new McpPromptExpansion(null, $"The argument {required[0].Name} is required.");
            }

            // One question is asked per missing required argument, in the prompt's declared order.
            // Answers are matched back to arguments by position.
            var result = await prompts.AskAsync(
                    new AskPrompt(
                        "Arguments for " + (prompt.Title ?? prompt.Name),
                        $"The MCP prompt '{prompt.Name}' from {server} needs these values.",
                        required.Select(argument => new PromptQuestion(
                            argument.Description is null ? argument.Name : argument.Name + ": " + argument.Description,
                            null,
                            false,
                            true)).ToArray())
                    {
                        ProjectId = projectId
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            if (result.Status != PromptStatus.Completed)
            {
                return new McpPromptExpansion(null, "The prompt was not expanded because its arguments were not entered.");
            }

            for (var index = 0; index < required.Length; index++)
            {
                // If fewer answers come back than questions, the remaining arguments read as null.
                // The first empty or missing answer stops expansion with a message naming that
                // argument.
                var answer = index < result.Answers.Count ? result.Answers[index].Text : null;
                if (string.IsNullOrEmpty(answer))
                {
                    return new McpPromptExpansion(null, $"The argument {required[index].Name} is required.");
                }

                arguments[required[index].Name] = answer;
            }
        }

        // Catalogs are read again here. When they are not ready, the connection attempt replaces
        // them, and the replacement is also what the revision string is built from.
        var catalogs = entry.Server.Catalogs();
        JsonElement response;
        try
        {
            if (!catalogs.IsReady)
            {
                catalogs = await entry.Server.Connect(cancellationToken).ConfigureAwait(false);
            }

            // An empty argument set is sent as null rather than as an empty dictionary.
            response = await catalogs.Connection!.GetPromptAsync(
                    prompt.Name,
                    arguments.Count == 0 ? null : arguments,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (AgentToolExecutionException exception)
        {
            // Only AgentToolExecutionException from connecting or fetching is turned into a
            // message; other exceptions reach the caller.
            return new McpPromptExpansion(null, $"{server} could not expand the prompt '{prompt.Name}': {exception.Message}");
        }

        try
        {
            // Projection throws InvalidDataException for a response it cannot read, which becomes
            // a message naming the server and prompt.
            var projected = McpPromptProjection.Project(response, featureId, server, prompt.Name, PromptRevision(entry.Server, catalogs));
            return new McpPromptExpansion(projected, Preview(projected));
        }
        catch (InvalidDataException exception)
        {
            return new McpPromptExpansion(null, $"{server} returned an invalid prompt '{prompt.Name}': {exception.Message}");
        }
    }

    /// <summary>
    /// Returns null when the prompt can be sent. Otherwise it joins the messages of every
    /// Unsupported diagnostic, separated by spaces, between a fixed lead-in and a closing hint.
    /// </summary>
    private static string? Preview(PreparedPrompt prompt) => prompt.BlocksSend()
        ? "This prompt cannot be sent as prepared. " + string.Join(" ", prompt.Provenance.Diagnostics
            .Where(item => item.Severity == PromptProjectionSeverity.Unsupported).Select(item => item.Message))
          + " Review it in the draft instead."
        : null;

    /// <summary>
    /// The session id comes from the request, or else from a "sessionId" string argument that
    /// parses as a Guid. Without either the command fails before any catalog is built.
    /// </summary>
    internal async ValueTask<CommandResult> ExecuteAsync(CommandInvocation request, CancellationToken cancellationToken)
    {
        if ((request.SessionId ?? (Guid.TryParse(Text(request.Arguments, "sessionId"), out var parsed) ? parsed : null)) is not { } sessionId)
        {
            return new CommandResult(false, "Name the session the prompt is for.");
        }
        var owner = new ConversationOwner(sessionId);

        var catalog = Catalog(owner);
        // The list command returns the catalog revision and every entry with its arguments as
        // JSON, without expanding anything.
        if (request.Target.LocalId == "mcp.prompts.list")
        {
            return new CommandResult(true, null, JsonSerializer.SerializeToElement(new
            {
                catalogRevision = catalog.Revision,
                prompts = catalog.Entries.Select(entry => new
                {
                    id = entry.Id,
                    server = entry.Server.DisplayName,
                    words = entry.Words,
                    name = entry.Prompt.Name,
                    title = entry.Prompt.Title,
                    description = entry.Prompt.Description,
                    arguments = entry.Prompt.Arguments.Select(argument => new
                    {
                        name = argument.Name,
                        description = argument.Description,
                        required = argument.Required
                    })
                })
            }));
        }

        var entry = Resolve(catalog, request.Arguments);
        if (entry is null)
        {
            return new CommandResult(false, "That MCP prompt is not offered for this session.");
        }

        var supplied = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing or non-object "arguments" property means no arguments were supplied. Any
        // non-string value fails the whole command, naming that argument.
        if (request.Arguments.ValueKind == JsonValueKind.Object
            && request.Arguments.TryGetProperty("arguments", out var values)
            && values.ValueKind == JsonValueKind.Object)
        {
            foreach (var argument in values.EnumerateObject())
            {
                if (argument.Value.ValueKind != JsonValueKind.String)
                {
                    return new CommandResult(false, $"The argument {argument.Name} must be a string.");
                }
                supplied[argument.Name] = argument.Value.GetString()!;
            }
        }
        // Gather is on, so missing required arguments are asked for interactively.
        var expansion = await ExpandAsync(
                owner,
                entry.Id,
                supplied,
                request.ProjectId,
                gather: true,
                cancellationToken)
            .ConfigureAwait(false);
        if (expansion.Prompt is not { } prepared)
        {
            return new CommandResult(false, expansion.Message);
        }
        // Only "mcp.prompts.send" queues the prompt. Any other target that gets this far prepares
        // a draft, with the expected draft revision taken from "draftRevision" or 0 when it is
        // absent or not a 64-bit integer.
        return request.Target.LocalId == "mcp.prompts.send"
            ? await SendAsync(sessionId, prepared, expansion.Message, cancellationToken).ConfigureAwait(false)
            : await PrepareAsync(
                    sessionId,
                    prepared,
                    request.Arguments.ValueKind == JsonValueKind.Object
                        && request.Arguments.TryGetProperty("draftRevision", out var expected)
                        && expected.TryGetInt64(out var revision)
                            ? revision
                            : 0,
                    request.ProjectId,
                    cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// An "entry" string takes precedence and must match an id exactly. Otherwise both "server" and
    /// "prompt" are needed. The server may match either the entry's first word or its display name,
    /// ignoring case, while the prompt name must match exactly.
    /// </summary>
    private static McpPromptEntry? Resolve(McpPromptCatalog catalog, JsonElement arguments)
    {
        if (Text(arguments, "entry") is { } id)
        {
            return catalog.Entries.FirstOrDefault(entry => entry.Id == id);
        }
        if (Text(arguments, "server") is not { } server
            || Text(arguments, "prompt") is not { } name)
        {
            return null;
        }
        return catalog.Entries.FirstOrDefault(entry => entry.Prompt.Name == name
            && (string.Equals(entry.Words[0], server, StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry.Server.DisplayName, server, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Yields null when the arguments are not an object, lack the property, or hold a non-string
    /// value there.
    /// </summary>
    private static string? Text(JsonElement arguments, string name) =>
        arguments.ValueKind == JsonValueKind.Object
        && arguments.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Draft placement uses an expected revision. On conflict the user is asked to confirm
    /// replacement, and then one retry is made with the revision the conflict reported. A second
    /// conflict is reported rather than retried.
    /// </summary>
    internal async Task<CommandResult> PrepareAsync(Guid sessionId, PreparedPrompt prompt, long expectedRevision, Guid? projectId, CancellationToken cancellationToken)
    {
        var result = await sessions.PrepareDraftAsync(sessionId, prompt, expectedRevision, cancellationToken)
            .ConfigureAwait(false);
        if (result.Status == DraftPreparationStatus.Conflict)
        {
            var confirmation = await prompts.ConfirmAsync(
                    new ConfirmPrompt(
                        "Replace the draft?",
                        "The draft changed after the MCP prompt '" + prompt.Provenance?.AssetName
                        + "' was requested. Replace the draft with the expanded prompt?")
                    {
                        ProjectId = projectId
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            // Anything other than a completed prompt with an explicit confirmation, including
            // cancellation, leaves the draft untouched.
            if (confirmation is not { Status: PromptStatus.Completed, Confirmed: true })
            {
                return new CommandResult(false, "The draft changed, so the prompt was not placed in it.");
            }
            result = await sessions.PrepareDraftAsync(sessionId, prompt, result.DraftRevision, cancellationToken)
                .ConfigureAwait(false);
        }

        // On success the new draft revision is returned so a caller can use it as the expected
        // revision next time. Statuses other than applied or conflict mean no usable draft.
        return result.Status switch
        {
            DraftPreparationStatus.Applied => new CommandResult(true, null, JsonSerializer.SerializeToElement(new
            {
                draftRevision = result.DraftRevision
            })),
            DraftPreparationStatus.Conflict => new CommandResult(false, "The draft changed again, so the prompt was not placed in it."),
            _ => new CommandResult(false, "The session's draft is not available.")
        };
    }

    /// <summary>
    /// A prompt that blocks sending is refused with the preview text as the message. Otherwise it
    /// is queued as session input, and the returned turn id is reported.
    /// </summary>
    internal async Task<CommandResult> SendAsync(Guid sessionId, PreparedPrompt prompt, string? preview, CancellationToken cancellationToken)
    {
        if (prompt.BlocksSend())
        {
            return new CommandResult(false, preview);
        }
        var turn = await sessions.EnqueuePromptAsync(sessionId, prompt.ToInput(), cancellationToken)
            .ConfigureAwait(false);
        return new CommandResult(true, null, JsonSerializer.SerializeToElement(new { turn }));
    }

    /// <summary>
    /// Adapts the session manager to IMcpPromptSessions by forwarding both calls unchanged.
    /// </summary>
    internal sealed class HostSessions(ISessionManager manager) : IMcpPromptSessions
    {
        public Task<DraftPreparationResult> PrepareDraftAsync(Guid sessionId, PreparedPrompt prompt, long expectedDraftRevision, CancellationToken cancellationToken) =>
            manager.PrepareDraftAsync(sessionId, prompt, expectedDraftRevision, cancellationToken);

        public Task<Guid> EnqueuePromptAsync(Guid sessionId, PromptInput input, CancellationToken cancellationToken) =>
            manager.EnqueuePromptAsync(sessionId, input, cancellationToken);
    }
}
