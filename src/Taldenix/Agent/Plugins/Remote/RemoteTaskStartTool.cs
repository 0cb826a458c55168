/*
 * Three tool handlers share one RemoteTasks. The start tool checks its input and uploads the
 * attached files to the chosen destination. It then starts the task and returns a remote task id.
 * The read and answer tools take that id to report the task's delivered events or to answer one of
 * its questions. Bad input comes back as an AgentToolResult error rather than an exception, so the
 * caller can correct the call.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Starts a task in a project on another instance, from here.
/// </summary>
internal sealed class RemoteTaskStartTool(
    RemoteLink link, RemoteTasks tasks, IAttachments attachments, IFileAccess files) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Resolve returns a destination or an error message. The message is used only when the
        // destination is null, hence the null-forgiving operator.
        var (destination, destinationError) = RemoteTools.Resolve(link, RemoteTools.Text(input, "destination"));
        if (destination == null)
        {
            return AgentToolResult.Error(destinationError!);
        }

        // projectId is required. sessionId is optional and is passed on as read, possibly null.
        if (RemoteTools.Id(input, "projectId") is not { } projectId)
        {
            return AgentToolResult.Error("projectId must be a project id from remote_destinations.");
        }

        var prompt = RemoteTools.Text(input, "taskPrompt");
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return AgentToolResult.Error("taskPrompt must not be empty.");
        }

        // Grants are checked against the originating session when there is one, otherwise against
        // the owner's id. The same origin is used for the uploads and the task start.
        var origin = context.OriginatingSessionId ?? context.Owner.Id;
        // An absent or non-array taskFiles gives no files. Non-string items are skipped, so
        // ["a.txt", 3] yields ["a.txt"].
        var paths = input.TryGetProperty("taskFiles", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)
                .ToArray()
            : Array.Empty<string>();
        // Every path is checked before any upload, so one ungranted path rejects the call with
        // nothing sent.
        foreach (var path in paths)
        {
            if (!await attachments.HasGrantAsync(origin, path, cancellationToken).ConfigureAwait(false))
            {
                return AgentToolResult.Error(
                    path + " is not a file attached in this conversation; taskFiles takes only those.");
            }
        }

        // Upload ids keep the order of paths. If any upload fails, an error is returned and no
        // task is started.
        var uploads = new List<Guid>();
        try
        {
            foreach (var path in paths)
            {
                uploads.Add(await RemoteTools.UploadAttachedAsync(
                    link, files, destination, origin, path, cancellationToken).ConfigureAwait(false));
            }
        }
        catch (Exception exception) when (exception is RemoteErrorException or RemoteUnavailableException
            or TimeoutException or IOException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // A timeout is reported with the destination's name. The other listed exceptions pass
            // their own message through.
            return AgentToolResult.Error(exception is TimeoutException
                ? destination.Name + " did not answer."
                : exception.Message);
        }

        var result = await tasks.StartRemoteAsync(
            destination, projectId, RemoteTools.Id(input, "sessionId"), prompt, origin, uploads,
            cancellationToken).ConfigureAwait(false);
        // On failure the task id is still appended to the error text.
        return result.Error == null
            ? RemoteTools.Json(new { remoteTaskId = result.TaskId, result.SessionId })
            : AgentToolResult.Error(result.Error + " Task " + result.TaskId + ".");
    }
}

/// <summary>
/// Reads a remote task's progress.
/// </summary>
internal sealed class RemoteTaskReadTool(RemoteTasks tasks) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        if (RemoteTools.Id(input, "remoteTaskId") is not { } taskId)
        {
            return AgentToolResult.Error("remoteTaskId must be a task id from remote_task_start.");
        }

        // ReadAsync gives null for an id that no start here produced.
        var task = await tasks.ReadAsync(taskId).ConfigureAwait(false);
        return task == null
            ? AgentToolResult.Error($"No remote task {taskId} was started here.")
            : RemoteTools.Json(new
            {
                task.State, task.PeerName, task.SessionId,
                events = task.Delivered.Select(item => new
                {
                    item.Sequence, item.Kind,
                    text = item.Text ?? (item.Prompt == null ? null : RemoteMapping.QuestionText(item.Prompt)),
                    status = item.NotQueued,
                }),
            });
    }
}

/// <summary>
/// Answers a remote task's question.
/// </summary>
internal sealed class RemoteTaskAnswerTool(RemoteTasks tasks) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        if (RemoteTools.Id(input, "remoteTaskId") is not { } taskId)
        {
            return AgentToolResult.Error("remoteTaskId must be a task id from remote_task_start.");
        }

        if (RemoteTools.Id(input, "promptId") is not { } promptId)
        {
            return AgentToolResult.Error("promptId must be the id of the task's question.");
        }

        if (!input.TryGetProperty("answers", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return AgentToolResult.Error("answers must hold one answer per question.");
        }

        var answers = new List<RemoteAnswer>();
        foreach (var item in list.EnumerateArray())
        {
            // A non-array chosen gives an empty list, and non-string choices are dropped. An
            // element with neither field becomes an answer with no choices and null text.
            var chosen = item.TryGetProperty("chosen", out var selected) && selected.ValueKind == JsonValueKind.Array
                ? selected.EnumerateArray()
                    .Where(choice => choice.ValueKind == JsonValueKind.String)
                    .Select(choice => choice.GetString()!)
                    .ToList()
                : new List<string>();
            var text = item.TryGetProperty("text", out var free) && free.ValueKind == JsonValueKind.String
                ? free.GetString()
                : null;
            answers.Add(new RemoteAnswer(chosen, text));
        }

        // KeyNotFoundException and ArgumentException from AnswerAsync become error results
        // carrying their message. Other exceptions propagate.
        try
        {
            var outcome = await tasks.AnswerAsync(taskId, promptId, answers, cancellationToken)
                .ConfigureAwait(false);
            return RemoteTools.Json(new { result = outcome });
        }
        catch (KeyNotFoundException exception)
        {
            return AgentToolResult.Error(exception.Message);
        }
        catch (ArgumentException exception)
        {
            return AgentToolResult.Error(exception.Message);
        }
    }
}
