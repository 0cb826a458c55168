/*
 * Stores tool results in the run's history store, sends them to the host for display, and, for
 * executed tool calls, caps the output, appends queued tool returns and records the projection the
 * model receives. RecordObservationAsync handles output the host observed. ProjectAsync handles
 * executed calls, in this order: store the full result, display it, post any validation notice,
 * cap the result, take queued returns, project, then record the projection. Failures in storage,
 * display and taking or accepting returns are caught and logged rather than ending the run.
 * ProjectAsync hands the returns it took back to its caller, which can pass them to
 * AcceptToolReturnsAsync.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Stores and delivers tool results without letting persistence failures abort the run.
/// </summary>
internal static class ToolResultDelivery
{
    /// <summary>
    /// Returns tool output rendered for host code that does not read <see cref="AgentToolResult"/>.
    /// A result with no text render gets a fixed placeholder instead of a blank string.
    /// </summary>
    internal static string DisplayText(AgentToolResult result)
    {
        // The same text is stored as the result's display text, so stored and shown renders agree.
        string text = ToolResultText.Of(result);

        // For example, a result whose text render is empty returns "Tool result.", while any
        // non-empty render is returned unchanged.
        return text.Length > 0 ? text : "Tool result.";
    }

    /// <summary>
    /// Saves host-observed output, then displays it.
    /// </summary>
    internal static async Task RecordObservationAsync(
        string invocationId,
        ToolOrigin origin,
        AgentToolResult observed,
        AgentRunOptions options,
        IAgentHost host)
    {
        // These checks run before any storage or host call, so a blank id or null origin throws to
        // the caller instead of being logged.
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        ArgumentNullException.ThrowIfNull(origin);

        // Both stay null when there is no history or store, or storage fails; the completion is
        // still sent to the host without a stored id or turn.
        Guid? storedId = null;
        StoredTurn? turn = null;
        // ToolHistory may be null, and the null-conditional check below then skips storage
        // entirely.
        ToolRunHistory? history = options.ToolHistory;

        if (history?.Store is not null)
        {
            try
            {
                // Observed by the host rather than returned through a tool call.
                IReadOnlyList<PreparedAttachmentPreview> previews = await AttachmentPreviewSources
                    .PrepareOutputAsync(
                        history.Previews,
                        AttachmentPreviewSources.Of(observed),
                        "observed tool output")
                    .ConfigureAwait(false);
                // Observed output is recorded with the Continue disposition, the same one sent to
                // the host below. CancellationToken.None means the write is never cut short by a
                // token.
                RecordedToolResult stored = await history.Store
                    .RecordToolResultAsync(
                        history.Owner,
                        options.RunId,
                        invocationId,
                        origin,
                        observed,
                        DisplayText(observed),
                        ToolExecutionDisposition.Continue,
                        previews,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                // Both values are set only after the record call succeeds, so a failure in preview
                // preparation or recording leaves both null.
                storedId = stored.Result.Id;
                turn = stored.Turn;
            }
            catch (Exception ex)
            {
                Log.Error(ex,
                    "Observed tool output storage failed for run {RunId} invocation {InvocationId}",
                    options.RunId,
                    invocationId);
                // The notice tells the host about the failure, and the catch swallows the
                // exception so display below still runs.
                await host
                    .NoticeAsync(
                        "Tool result storage failed: " + ex.Message,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }

        try
        {
            // Display runs whether or not storage succeeded. An unstored result goes out with a
            // null id and turn.
            await host
                .ToolResultAsync(
                    new AgentToolCompletion(
                        options.RunId,
                        invocationId,
                        observed,
                        ToolExecutionDisposition.Continue,
                        storedId) { Turn = turn },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Display failures are only logged, with no notice to the host, and the method then
            // returns normally.
            Log.Error(ex,
                "Observed tool output display failed for run {RunId} invocation {InvocationId}",
                options.RunId,
                invocationId);
        }
    }

    /// <summary>
    /// Stores and displays the complete output, then returns the capped result and its projection.
    /// </summary>
    internal static async Task<(AgentToolResult Result, ToolResultProjection Projection, IReadOnlyList<PendingToolReturn> Returns)> ProjectAsync(
        string invocationId,
        ToolOrigin origin,
        ToolOutputKeep keep,
        ToolExecutionResult execution,
        string? turnId,
        AgentRunOptions options,
        IAgentHost host)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        ArgumentNullException.ThrowIfNull(origin);

        Guid? storedId = null;
        StoredTurn? turn = null;
        ToolRunHistory? history = options.ToolHistory;

        if (history?.Store is not null)
        {
            try
            {
                IReadOnlyList<PreparedAttachmentPreview> previews = await AttachmentPreviewSources
                    .PrepareOutputAsync(
                        history.Previews,
                        AttachmentPreviewSources.Of(execution.Result),
                        "tool output")
                    .ConfigureAwait(false);
                // The full, uncapped result is stored with the execution's own disposition. The
                // cap is applied only afterwards, so the store keeps the complete output.
                RecordedToolResult stored = await history.Store
                    .RecordToolResultAsync(
                        history.Owner,
                        options.RunId,
                        invocationId,
                        origin,
                        execution.Result,
                        DisplayText(execution.Result),
                        execution.Disposition,
                        previews,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                storedId = stored.Result.Id;
                turn = stored.Turn;
            }
            catch (Exception ex)
            {
                Log.Error(ex,
                    "Tool result storage failed for run {RunId} invocation {InvocationId}",
                    options.RunId,
                    invocationId);
                await host
                    .NoticeAsync(
                        "Tool result storage failed: " + ex.Message,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }

        try
        {
            // The host is also shown the uncapped result, before the cap and before any returns
            // are appended.
            await host
                .ToolResultAsync(
                    new AgentToolCompletion(
                        options.RunId,
                        invocationId,
                        execution.Result,
                        execution.Disposition,
                        storedId) { Turn = turn },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Tool display failed for run {RunId} invocation {InvocationId}",
                options.RunId,
                invocationId);
        }

        // A corrected invocation is a contract finding, not a reason to penalise the model: the
        // call is delivered corrected rather than failed, so pointing at the model's mistake
        // would be misleading.
        string? validationDiagnostic = execution.ValidationDiagnostic;
        // The diagnostic is logged under the plugin events source context and also posted to the
        // host as a notice, without failing the call.
        if (validationDiagnostic is not null)
        {
            // Debug-level: this is what plugin developers want to see while iterating on a
            // tool, but it should not reach the operator's default console.
            Log.ForContext("SourceContext", "Taldenix.Agent.Host.Plugins.Events")
                .Debug("Tool result validation for run {RunId} invocation {InvocationId}: {ValidationDiagnostic}",
                    options.RunId,
                    invocationId,
                    validationDiagnostic);
            await host
                .NoticeAsync(validationDiagnostic, CancellationToken.None)
                .ConfigureAwait(false);
        }

        // storedId is passed to the cap alongside the character limit and the keep setting. It is
        // null when storage was skipped or failed.
        execution = execution with
        {
            Result = ToolOutputCap.Apply(execution.Result, options.ToolResultMaxChars, keep, storedId),
        };

        // Taken after ToolResultAsync, so returns queued up to now ride this round's model request.
        IReadOnlyList<PendingToolReturn> returns = await TakeToolReturnsAsync(host, options.RunId, turnId).ConfigureAwait(false);

        if (returns.Count > 0)
        {
            // Each return is appended after the existing content as model-audience text, in the
            // order taken. For example, a result with 2 content items and 3 returns ends with 5
            // items, the last three being that text.
            execution = execution with
            {
                Result = execution.Result with
                {
                    Content = [.. execution.Result.Content,
                        .. returns.Select(item => new ToolTextContent(item.Text) { Audience = ToolContentAudience.Model })],
                },
            };
        }

        // The projection is built from the capped result with the returns appended, which is what
        // is returned and stored.
        ToolResultProjection projection = ToolResultBridge.Project(execution.Result);

        // Recorded after the cap, so the stored projection matches what the model receives.
        if (storedId is { } projected && history is not null)
        {
            try
            {
                // The projection is keyed by the stored result id and recorded against the
                // history's context and the run's connection, provider and model. It runs only
                // when the full result was stored.
                await history.Store.RecordToolProjectionAsync(
                    projected,
                    new ToolProjectionDestination(
                        history.ContextId,
                        new ModelRoute(options.ConnectionId, options.ProviderId, options.ModelId)),
                    projection,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A projection failure is logged and reported to the host, and the capped result
                // and projection are still returned.
                Log.Error(ex,
                    "Tool projection storage failed for result {ToolResultId}",
                    projected);
                await host
                    .NoticeAsync(
                        "Tool projection storage failed: " + ex.Message,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }

        // The returns are given back so the caller can pass them to AcceptToolReturnsAsync.
        return (execution.Result, projection, returns);
    }

    /// <summary>
    /// Takes the host's queued returns for a run and turn. A null turn id gives an empty list
    /// without calling the host, and a host failure is logged and also treated as empty, so
    /// projection carries on without returns.
    /// </summary>
    private static async Task<IReadOnlyList<PendingToolReturn>> TakeToolReturnsAsync(
        IAgentHost host,
        Guid runId,
        string? turnId)
    {
        if (turnId is null)
        {
            return [];
        }

        try
        {
            return await host.TakeToolReturnsAsync(runId, turnId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Tool returns could not be taken for run {RunId}", runId);

            return [];
        }
    }

    /// <summary>
    /// Hands returns back to the host as accepted for the run and turn. An empty list or a null
    /// turn id makes this a no-op, and host failures are only logged.
    /// </summary>
    internal static async Task AcceptToolReturnsAsync(
        IAgentHost host,
        Guid runId,
        string? turnId,
        IReadOnlyList<PendingToolReturn> returns)
    {
        if (returns.Count == 0 || turnId is null)
        {
            return;
        }

        try
        {
            await host.AcceptToolReturnsAsync(runId, turnId, returns, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Tool returns could not be accepted for run {RunId}", runId);
        }
    }
}
