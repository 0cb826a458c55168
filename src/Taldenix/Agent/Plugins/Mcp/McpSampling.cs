/*
 * Serves a server's request to sample a model. It parses the parameters, caps the token limit with
 * a user setting, and keeps only catalog routes that accept the request. It then asks the user to
 * approve the request and pick a route, runs one inference turn, and asks the user again before
 * any output goes back. McpSamplingOwner supplies the per-server context, and its delegates are
 * awaited on each request. Refusing at either prompt throws McpRequestException with UserRejected,
 * so nothing reaches the server without both approvals.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// SelectedRoute and TokenCap are delegates awaited on every request, so changes to the session's
/// model selection or the token setting apply to the next request.
/// </summary>
internal sealed record McpSamplingOwner(string ServerName, Guid ProjectId, bool ToolsAdvertised,
    Func<CancellationToken, Task<ModelRoute?>> SelectedRoute, Func<CancellationToken, Task<int>> TokenCap);

/// <summary>Human approval plus a constrained model route for client-requested sampling.</summary>
internal sealed class McpSampling(IModelCatalog models, IPluginInference inference, IPrompts prompts, McpSamplingOwner owner,
    Action<ToolSourceLogLevel, string> log)
{
    internal const string MaxTokensSetting = "sampling.maxTokens";
    /// <summary>
    /// Standard JSON-RPC invalid-params code; it is used when no route fits the request and when
    /// the chosen route rejects its shape.
    /// </summary>
    internal const int InvalidParams = -32602;
    internal const int UserRejected = -1;
    /// <summary>
    /// Serves as both the extra option in the route question and the deny label. Because it is
    /// never a key in the choices map, picking it lands in the refusal branch.
    /// </summary>
    internal const string RefuseChoice = "Refuse";

    internal async Task<object?> HandleAsync(McpServerRequest request, CancellationToken cancellationToken)
    {
        var parsed = McpSamplingRequest.Parse(request.Parameters, owner.ToolsAdvertised);
        var cap = await owner.TokenCap(cancellationToken).ConfigureAwait(false);
        // For example, a request for 4000 tokens under a cap of 1024 runs with 1024;
        // ReadTokenCapAsync keeps the cap at least 1.
        var limit = Math.Min(parsed.MaxTokens, cap);
        var catalog = await models.ListAsync(cancellationToken).ConfigureAwait(false);
        var selected = await owner.SelectedRoute(cancellationToken).ConfigureAwait(false);
        var compatible = new List<ModelChoice>();

        // Keeps catalog order and the first entry per route, so each route appears only once in
        // the prompt.
        foreach (var choice in catalog)
            if (parsed.Accepts(choice) && !compatible.Any(existing => existing.Route == choice.Route))
                compatible.Add(choice);

        if (compatible.Count == 0)
            throw new McpRequestException(InvalidParams,
                $"No configured model route can run this sampling request ({parsed.Requirements}).");
        // Only the session's route counts as preferred if it survived the filter; otherwise
        // preferred stays null and the prompt asks the user to pick another route.
        var preferred = selected is null ? null : compatible.FirstOrDefault(choice => choice.Route == selected);

        if (preferred is not null)
        {
            // Moving the preferred route to the front makes it the first option the user sees.
            compatible.Remove(preferred);
            compatible.Insert(0, preferred);
        }

        // The user agrees to the prompt and may choose another configured route.
        var chosen = await ApproveRequestAsync(parsed, limit, compatible, preferred, cancellationToken)
            .ConfigureAwait(false);
        var result = await CompleteAsync(parsed, limit, chosen, cancellationToken).ConfigureAwait(false);
        var reply = McpSamplingResult.From(chosen, result);
        // Serialization happens before the output prompt, so the reply the user reviews is the
        // same object the returned JSON came from.
        var json = reply.ToJson(log);

        await ApproveOutputAsync(chosen, reply, cancellationToken).ConfigureAwait(false);
        return json;
    }

    internal static McpClientCapabilities Advertise(McpClientCapabilities capabilities,
        IReadOnlyList<ModelChoice> catalog, ModelRoute? selected)
    {
        // Tools are advertised only when the selected route is usable and is not explicitly
        // Unsupported for tool handoff. A choice with null Capabilities still passes, because null
        // differs from Unsupported.
        var sampling = catalog.Any(Usable);
        var tools = sampling && selected is not null && catalog.Any(choice => choice.Route == selected && Usable(choice)
            && choice.Capabilities?.Agent.SupportsExternalToolHandoff
                != InferenceSupport.Unsupported);

        return capabilities with { Sampling = sampling, SamplingTools = tools };
    }

    internal static async Task<ModelRoute?> SelectedRouteAsync(ConversationOwner owner,
        Func<Guid, CancellationToken, Task<ModelSelection?>> session, CancellationToken cancellationToken)
        => (await session(owner.Id, cancellationToken).ConfigureAwait(false))?.Route;

    internal static async Task<int> ReadTokenCapAsync(IPluginSettings settings, CancellationToken cancellationToken)
    {
        var value = await settings.GetAsync(SettingsContext.User, cancellationToken).ConfigureAwait(false);

        // Clamping before the cast turns zero or negative settings into 1 and keeps values above
        // int.MaxValue from overflowing.
        return (int)Math.Clamp(value.Get<long>(MaxTokensSetting), 1, int.MaxValue);
    }

    internal static bool Usable(ModelChoice choice) => choice.Availability != LlmModelAvailability.Unavailable;

    private static string Label(ModelChoice choice, ModelChoice? preferred)
        => $"{choice.DisplayName} ({choice.ConnectionId}/{choice.ModelId}){(ReferenceEquals(choice, preferred) ? " - selected model" : string.Empty)}";

    private async Task<ModelChoice> ApproveRequestAsync(McpSamplingRequest parsed, int limit,
        IReadOnlyList<ModelChoice> compatible, ModelChoice? preferred, CancellationToken cancellationToken)
    {
        // Keys are display labels matched ordinally, so the answer must equal a label exactly; two
        // choices with the same label leave only the later one.
        var choices = new Dictionary<string, ModelChoice>(StringComparer.Ordinal);

        foreach (var choice in compatible)
            choices[Label(choice, preferred)] = choice;

        var detail = new StringBuilder();

        detail.Append("Server: ").AppendLine(owner.ServerName);
        detail.Append("Requested model: ").AppendLine(parsed.Preferences);
        detail.Append("Token limit: ").Append(limit);
        // With a limit of 1024 and a request for 4000 tokens, this prints "Token limit: 1024
        // (requested 4000)".
        if (limit < parsed.MaxTokens) detail.Append(" (requested ").Append(parsed.MaxTokens).Append(')');
        detail.AppendLine();

        if (parsed.Tools.Count != 0)
        {
            detail.Append("Tools offered to the model: ")
                .AppendJoin(", ", parsed.Tools.Select(tool => tool.Name))
                .AppendLine(". Tool calls return to the server; Taldenix runs none of them.");
        }

        detail.AppendLine("Nothing from the conversation is shared. You review the output before it returns to the server.");
        if (preferred is null)
            detail.AppendLine("The selected model cannot run this request. Choose a configured route.");
        detail.AppendLine().AppendLine("Proposed input:").Append(parsed.Display);

        var ask = new AskPrompt(
            $"Sampling request from {owner.ServerName}",
            detail.ToString(),
            [
                new PromptQuestion("Run this request with:",
                    [.. choices.Keys, RefuseChoice], false, false)
            ])
        { ProjectId = owner.ProjectId };
        var answer = await prompts.AskAsync(ask, cancellationToken).ConfigureAwait(false);

        // A cancelled or unanswered prompt, or anything other than exactly one chosen option,
        // counts as no approval.
        if (answer.Status != PromptStatus.Answered || answer.Answers.Count == 0 || answer.Answers[0].Choices.Count != 1)
            throw new McpRequestException(UserRejected, "The user did not approve the sampling request.");

        return choices.TryGetValue(answer.Answers[0].Choices[0], out var chosen)
            ? chosen
            : throw new McpRequestException(UserRejected, "The user refused the sampling request.");
    }

    private async Task<PluginTurnResult> CompleteAsync(McpSamplingRequest parsed, int limit, ModelChoice route,
        CancellationToken cancellationToken)
    {
        // ReturnToolCalls hands tool calls back as data instead of running them, and
        // MaxOutputTokens uses the capped limit rather than the requested one.
        var turn = new PluginTurnRequest
        {
            ModelId = route.ModelId,
            Instructions = parsed.SystemPrompt,
            Messages = parsed.Messages,
            Tools = parsed.Tools,
            ToolChoice = parsed.ToolChoice,
            MaxOutputTokens = limit,
            Temperature = parsed.Temperature,
            ReturnToolCalls = true,
            PreserveContext = true
        };

        try
        {
            var result = await inference.RunTurnAsync(route.ConnectionId, turn, cancellationToken).ConfigureAwait(false);

            // These four completion reasons pass through as results. Any other reason becomes
            // JSON-RPC internal error -32603, carrying the inference error text or a generic
            // message.
            return result.CompletionReason switch
            {
                "Completed" or "ToolRequests" or "Refusal" or "Truncation" => result,
                _ => throw new McpRequestException(-32603, result.Error ?? "The model request failed.")
            };
        }
        catch (InferenceContractException error)
        {
            // A contract failure means the chosen route cannot express the request, so it is
            // reported as invalid params rather than as an internal error.
            throw new McpRequestException(InvalidParams,
                $"The chosen model route cannot represent this sampling request: {error.Message}");
        }
    }

    private async Task ApproveOutputAsync(ModelChoice route, McpSamplingResult reply, CancellationToken cancellationToken)
    {
        var detail = new StringBuilder();

        detail.Append("Server: ").AppendLine(owner.ServerName);
        detail.Append("Model: ").Append(route.DisplayName).Append(" (")
            .Append(route.ConnectionId).Append('/').Append(route.ModelId).AppendLine(")");
        detail.Append("Stop reason: ").AppendLine(reply.StopReason).AppendLine().AppendLine("Output:");
        // When the model returned only tool calls, "(no text)" stands in for the empty text. Bound
        // is applied both to the text and to each call's arguments.
        detail.Append(McpSamplingRequest.Bound(reply.Text.Length == 0 && reply.ToolCalls.Count != 0 ? "(no text)" : reply.Text));

        foreach (var call in reply.ToolCalls)
            detail.AppendLine().Append("Tool call (returned as data, not run): ").Append(call.Name)
                .Append(' ').Append(McpSamplingRequest.Bound(call.ArgumentsJson));

        var approval = new ConfirmPrompt($"Return sampling output to {owner.ServerName}?", detail.ToString())
        {
            ProjectId = owner.ProjectId,
            ConfirmLabel = "Return to server",
            DenyLabel = RefuseChoice
        };
        var answer = await prompts.ConfirmAsync(approval, cancellationToken).ConfigureAwait(false);

        // Anything short of an explicit confirmation throws, so HandleAsync never returns the
        // serialized JSON.
        if (answer.Status != PromptStatus.Answered || !answer.Confirmed)
            throw new McpRequestException(UserRejected, "The user refused to return the sampling output.");
    }
}
