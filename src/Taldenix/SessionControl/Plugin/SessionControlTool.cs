/*
 * Runs one agent tool call per instance: the id fixed at construction picks which worker, session,
 * messaging or question operation handles the JSON input. Each call builds a command source from
 * the execution context, scopes the background workers to that conversation, and reads input
 * fields through ToolInput readers. The result of the chosen operation is serialized once and
 * returned both as JSON text and as structured content. Argument, invalid-operation and
 * unauthorized-access exceptions raised anywhere in the call become error results instead of
 * propagating.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.ConversationTools;

namespace Taldenix.SessionControl.Plugin;

sealed class SessionControlTool(
    string id,
    ISessionManager sessions,
    IBackgroundWorkers workers) : IAgentToolHandler
{
    /// <summary>
    /// Holds the sixteen ids that ExecuteAsync has switch arms for; any other id reaches the
    /// throwing default arm at run time and is returned as an error result.
    /// </summary>
    internal static readonly string[] Ids =
    [
        "worker_options", "worker_start", "worker_list", "worker_read", "worker_transcript",
        "worker_stop", "worker_finish", "worker_continue", "worker_delete", "worker_restore",
        "session_tool", "session_list", "session_focus", "message_to", "question_cancel", "question_list"
    ];

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and enums are
    /// written as kebab-case lowercase strings; the true argument also lets enums be read from
    /// integer values.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower, true) }
    };

    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            // Every downstream call is tied to this owner, run and invocation through the source,
            // which the local functions below capture together with input, context and the token.
            var source = new ConversationCommandSource(context.Owner, context.RunId, context.InvocationId);
            var conversationWorkers = workers.ForConversation(source);
            // Each arm yields an object to serialize; worker_read yields null when no worker is
            // found, which comes back as JSON null rather than as an error.
            object payload = id switch
            {
                "worker_options" => WorkerOptionsReport.From(await conversationWorkers.ReadOptionsAsync(cancellationToken)),
                "worker_start" => await StartWorkerAsync(),
                "worker_list" => (await conversationWorkers.ListAsync(cancellationToken)).Select(Summary).ToArray(),
                "worker_read" => await conversationWorkers.GetAsync(new ToolInput(input).Id("workerId"), cancellationToken) is { } read
                    ? Summary(read) : null,
                "worker_transcript" => await ReadTranscriptAsync(),
                "worker_stop" => Summary(await conversationWorkers.StopAsync(new ToolInput(input).Id("workerId"), cancellationToken)),
                "worker_finish" => await conversationWorkers.FinishAsync(new ToolInput(input).Id("workerId"),
                    new ToolInput(input).Text("response"), cancellationToken),
                "worker_continue" => await ContinueWorkerAsync(),
                "worker_delete" => await DeleteWorkerAsync(),
                "worker_restore" => await conversationWorkers.RestoreAsync(new ToolInput(input).Id("workerId"), cancellationToken),
                "session_tool" => await SessionAsync(input, source, cancellationToken),
                "session_list" => await ListPeersAsync(),
                "session_focus" => await sessions.SetFocusAsync(source,
                    new ToolInput(input).Text("focus"), cancellationToken),
                "message_to" => await sessions.SendMessageAsync(source, Message(), cancellationToken),
                "question_cancel" => await CancelQuestionAsync(),
                "question_list" => await sessions.ReadQuestionsAsync(source, cancellationToken),
                _ => throw new InvalidOperationException("Unknown Session Control tool.")
            };
            // Converting to a JsonElement once lets the same value supply both the raw text
            // content and the structured content without serializing twice.
            var raw = JsonSerializer.SerializeToElement(payload, Json);
            return new AgentToolResult([new ToolTextContent(raw.GetRawText())],
                StructuredContent: raw);

            // Peers are read before the project lookup, so an unavailable or archived project
            // fails only after that read; the reply pairs the caller's own session id with the id
            // the project lookup returns, reported as parentSessionId.
            async Task<object> ListPeersAsync()
            {
                var peers = await sessions.ReadPeersAsync(source,
                    new ToolInput(input).Flag("showAll"), cancellationToken);
                var session = await sessions.GetProjectAsync(context.ProjectId, cancellationToken)
                    ?? throw new InvalidOperationException("The Session is unavailable or archived.");
                return new
                {
                    session = new
                    {
                        sessionId = context.Owner.Id,
                        projectId = context.ProjectId,
                        parentSessionId = session.SessionId
                    },
                    peers
                };
            }
            // Starts the worker and then reads it back; if that read finds nothing the reply still
            // says accepted, with a null worker. An effort of "default" maps to no reasoning
            // level, and an absent workerWorkspace object means no workspace request.
            async Task<object> StartWorkerAsync()
            {
                var field = new ToolInput(input);
                var id = await conversationWorkers.StartAsync(new BackgroundWorkerRequest(context.Owner.Id,
                    field.Text("task"), field.OptionalText("instructions"),
                    new ModelRoute(field.Text("connectionId"), field.Text("providerId"), field.Text("modelId")),
                    Effort(field.Text("effort")), Workspace(field.Object("workerWorkspace")),
                    Name: field.Text("workerName")) { AttachmentPaths = field.Texts("attachmentPaths") },
                    cancellationToken);
                var worker = await conversationWorkers.GetAsync(id, cancellationToken);
                return new { workerId = id, status = "accepted", worker = worker is null ? null : Summary(worker) };
            }
            async Task<TranscriptResult> ReadTranscriptAsync()
            {
                var field = new ToolInput(input);
                // When entryLimit is absent the page is capped at 100 entries; the value is cast
                // to int for the page, while afterSequence and beforeSequence are passed as read,
                // possibly null.
                var entryLimit = field.Number("entryLimit") ?? 100;
                return await conversationWorkers.ReadTranscriptAsync(field.Id("workerId"),
                    new TranscriptPage(field.Number("afterSequence"), (int)entryLimit)
                    {
                        BeforeSequence = field.Number("beforeSequence"),
                        NewestFirst = field.Flag("newestFirst")
                    }, cancellationToken);
            }
            // The reply carries only a fixed status string; nothing returned by the worker call is
            // included.
            async Task<object> ContinueWorkerAsync()
            {
                var field = new ToolInput(input);
                await conversationWorkers.ContinueAsync(field.Id("workerId"), field.Text("prompt"),
                    field.Texts("attachmentPaths"), cancellationToken);
                return new { status = "accepted" };
            }
            async Task<object> DeleteWorkerAsync()
            {
                await conversationWorkers.DeleteAsync(new ToolInput(input).Id("workerId"), cancellationToken);
                return new { status = "deleted" };
            }
            ConversationMessageRequest Message()
            {
                var field = new ToolInput(input);
                // A missing or unrecognised kind falls back to Reply; it is never rejected.
                var kind = field.Text("kind") switch
                {
                    "notification" => ConversationMessageKind.Notification,
                    "question" => ConversationMessageKind.Question,
                    _ => ConversationMessageKind.Reply
                };
                return new ConversationMessageRequest(new ConversationOwner(field.Id("recipientId")), kind,
                    field.Text("text"), field.OptionalId("replyTo"), field.Flag("waitForReply"));
            }
            // expectedRevision is read with the null-forgiving operator, so when it is absent
            // Value throws InvalidOperationException, which the catch in ExecuteAsync turns into
            // an error result.
            async Task<object> CancelQuestionAsync()
            {
                var field = new ToolInput(input);
                return await sessions.CancelQuestionAsync(source, field.Id("questionId"),
                    field.Number("expectedRevision")!.Value, cancellationToken);
            }
        }
        catch (ArgumentException error) { return AgentToolResult.Error(error.Message); }
        catch (InvalidOperationException error) { return AgentToolResult.Error(error.Message); }
        catch (UnauthorizedAccessException error) { return AgentToolResult.Error(error.Message); }
    }

    /// <summary>
    /// Validates the input shape strictly before dispatching: each operation has an exact field
    /// set, every field in it is required, and any other property except operation is rejected. For
    /// example, steer with sessionId and text passes, while adding sessionTitle throws
    /// "session_tool steer does not take sessionTitle."
    /// </summary>
    async Task<object> SessionAsync(JsonElement input, ConversationCommandSource source, CancellationToken token)
    {
        var field = new ToolInput(input);
        var operation = field.Text("operation");
        string[] allowed = operation switch
        {
            "start" => ["task"],
            "clear" or "read" or "stop" or "resume" or "archive" => ["sessionId"],
            "steer" => ["sessionId", "text"],
            "rename" => ["sessionId", "sessionTitle"],
            _ => throw new ArgumentException("Unknown session_tool operation.")
        };
        foreach (var name in allowed)
        {
            // Presence is checked on the raw element, so a property that exists with a JSON null
            // value passes here and is left to the ToolInput readers.
            if (!input.TryGetProperty(name, out _))
                throw new ArgumentException($"session_tool {operation} needs {name}.");
        }
        foreach (var property in input.EnumerateObject())
        {
            // Names are compared with ordinal string equality, so a differently cased property
            // such as SessionId is rejected even though the serializer options read
            // case-insensitively.
            if (property.Name != "operation" && !allowed.AsSpan().Contains(property.Name))
                throw new ArgumentException($"session_tool {operation} does not take {property.Name}.");
        }
        // archive is handled on its own because its reply is built here with a fixed status
        // instead of coming from the session manager.
        if (operation == "archive")
        {
            var sessionId = field.Id("sessionId");
            await sessions.ArchiveProjectSessionAsync(source, sessionId, token);
            return new { sessionId, status = "archived" };
        }
        return operation switch
        {
            "start" => await sessions.StartProjectSessionAsync(source, field.Text("task"), token),
            "read" => await sessions.ReadProjectSessionAsync(source, field.Id("sessionId"), token),
            "steer" => await sessions.SteerProjectSessionAsync(source,
                field.Id("sessionId"), field.Text("text"), token),
            "stop" => await sessions.StopProjectSessionAsync(source, field.Id("sessionId"), token),
            "resume" => await sessions.ResumeProjectSessionAsync(source, field.Id("sessionId"), token),
            "clear" => await sessions.ClearProjectSessionAsync(source, field.Id("sessionId"), token),
            "rename" => await sessions.RenameProjectSessionAsync(source,
                field.Id("sessionId"), field.Text("sessionTitle"), token),
            _ => throw new ArgumentException("Unknown session_tool operation.")
        };
    }

    /// <summary>
    /// Flattens a snapshot into the reply shape, lifting the current turn into top-level turn and
    /// responseId fields; the serializer options camel-case the remaining member names.
    /// </summary>
    static object Summary(BackgroundWorkerSnapshot worker) => new
    {
        worker.Id, worker.Name, worker.Task, worker.OriginatingSessionId,
        worker.Model, worker.Status, worker.Revision,
        archived = worker.Archived,
        worker.ActiveTime,
        worker.Started, worker.Ended, worker.Outcome, worker.Workspace, worker.Diagnostic,
        turn = worker.CurrentTurn.Number, responseId = worker.CurrentTurn.ResponseId
    };

    static LlmReasoningLevel? Effort(string? effort) =>
        effort is null or "default" ? null : LlmReasoningLevel.Parse(effort);

    /// <summary>
    /// Only kind "existing-directory" selects an existing directory, whose path is optional; every
    /// other kind builds a new worktree request from repositoryPath, sourceRef and branchName.
    /// </summary>
    static WorkerWorkspaceRequest? Workspace(JsonElement? value)
    {
        if (value is not { } element) return null;
        var field = new ToolInput(element);
        return field.Text("kind") == "existing-directory"
            ? new ExistingWorkerDirectory(field.OptionalText("directory"))
            : new NewWorkerWorktree(field.Text("repositoryPath"), field.Text("sourceRef"), field.Text("branchName"));
    }
}
