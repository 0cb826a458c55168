/*
 * Sends a chat request to the claude command-line tool as one plain-text prompt and turns its
 * stream-json output into streaming text, reasoning and usage events that end in a single
 * completion event. StreamAsync resolves capabilities, normalizes and validates the request,
 * builds the argument list and the prompt, then reads runner events until the process reports
 * completion; the one line typed "result" carries the final answer, usage and error flag.
 * ListModelsAsync instead starts an interactive session and waits for the reply to one initialize
 * control request. CheckAuthenticationAsync runs the auth status subcommand and reads its JSON.
 * EstimateAsync counts the same text BuildPrompt produces, so the estimate and the real input
 * share one form.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// One-shot prompts through the <c>claude</c> CLI in print mode: the whole prompt goes in on
/// standard input and the reply streams back as stream-json lines. The agent client also uses it
/// for its summary requests.
/// </summary>
internal sealed class ClaudeCliLlmClient(IClaudeCliRunner runner, IClaudeCliSessionProcessFactory sessions) : ILlmClient, ILlmContextEstimator,
    IExternalLlmAuthenticationProbe
{
    /// <summary>
    /// Base capability table for every connection; ResolveCapabilities lays connection and model
    /// overrides over it. Sampling options, JSON modes, stop sequences and client tool use are
    /// unsupported here, matching StreamAsync, which passes the CLI only a model and an effort
    /// setting besides the prompt.
    /// </summary>
    private static readonly LlmProviderCapabilities Capabilities = new()
    {
        OutputLimitEnforcement = LlmOutputLimitEnforcement.Unsupported,
        ToolHistory = LlmToolHistory.Text,
        SupportsStreaming = InferenceSupport.Supported,
        SupportsStreamingUsage = InferenceSupport.Supported,
        SupportsUsageDeltas = InferenceSupport.Supported,
        SupportsReasoningText = InferenceSupport.Supported,
        SupportsModelListing = InferenceSupport.Supported,
        SupportsJsonSchema = InferenceSupport.Unsupported,
        SupportsJsonObject = InferenceSupport.Unsupported,
        ReasoningLevels = LlmReasoningEffort.Levels(LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High),
        SupportsTemperature = InferenceSupport.Unsupported,
        SupportsTopP = InferenceSupport.Unsupported,
        SupportsTopK = InferenceSupport.Unsupported,
        SupportsSeed = InferenceSupport.Unsupported,
        SupportsPresencePenalty = InferenceSupport.Unsupported,
        SupportsFrequencyPenalty = InferenceSupport.Unsupported,
        MaxStopSequences = 0,
        SupportsToolUse = InferenceSupport.Unsupported,
        // Agent sessions run through ClaudeAgentClient, which serves client tools over MCP.
        SupportsAgentSessions = InferenceSupport.Supported,
        SupportsAgentToolUse = InferenceSupport.Supported,
        Agent = ClaudeNativeAgent.Capabilities
    };

    public LlmTransport Transport => LlmTransport.AnthropicClaudeCli;

    public LlmProviderDefinition ProviderDefinition => ClaudeDefinition.Value;

    public LlmProviderCapabilities GetCapabilities(LlmConnection connection, string? modelId = null)
        => ResolveCapabilities(connection, modelId);

    /// <summary>
    /// Validation runs before the override lookup, so a bad connection fails any call that resolves
    /// capabilities, including MapReasoning and StreamAsync, before a process is started.
    /// </summary>
    internal static LlmProviderCapabilities ResolveCapabilities(LlmConnection connection, string? modelId)
    {
        ClaudeCliConfiguration.ValidateConnection(connection);
        return LlmCapabilityOverrideLookup.Apply(Capabilities, connection, modelId, offersUsageDeltas: true);
    }

    /// <summary>The effort the CLI is asked for: the requested level when the model offers it, else none.</summary>
    internal static LlmReasoningLevel? MapReasoning(LlmConnection connection, string? modelId, LlmReasoningLevel? requested)
        => requested is { } level && ResolveCapabilities(connection, modelId).ReasoningLevels.Contains(level) ? level : null;

    /// <summary>
    /// Yields usage, text and reasoning deltas as lines arrive and then exactly one
    /// LlmChatCompletionEvent; failures found after the process ends are thrown after the deltas,
    /// so a caller may already hold partial text when an exception arrives.
    /// </summary>
    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmConnection connection,
        LlmChatRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Resolved once and reused for normalization, operation validation and the usage tracker,
        // so all three see the same overrides.
        var capabilities = GetCapabilities(connection, request.ModelId);
        // The prompt is rebuilt as plain text every time, so no provider continuation applies.
        request = request with { Messages = [.. request.Messages.Select(message => message with { ContinuationState = null })] };
        // Normalization runs after continuation state is cleared, so it works on messages that
        // carry none.
        request = LlmRequestNormalizer.Normalize(connection, request, capabilities);
        LlmClientBase.ValidateOperations(request, capabilities);
        // The prompt is not an argument; it travels as the invocation's input.
        // --include-partial-messages is what puts the per-block delta events read below into the
        // stream.
        List<string> arguments =
        [
            "-p", "--verbose",
            "--output-format", "stream-json",
            "--include-partial-messages",
            .. ClaudeCliConfiguration.IsolationArguments,
            "--tools", string.Empty,
        ];
        // A blank model id adds no flag, leaving the choice to the CLI.
        if (!string.IsNullOrWhiteSpace(request.ModelId)) arguments.AddRange(["--model", request.ModelId]);
        // The effort goes in as a settings object such as {"effortLevel":"<word>"}; when no level
        // is requested, or the resolved capabilities do not list it, MapReasoning gives null and
        // no --settings argument is added.
        if (MapReasoning(connection, request.ModelId, request.ReasoningLevel) is { } effort)
            arguments.AddRange(["--settings", new JsonObject { ["effortLevel"] = LlmReasoningEffort.Word(effort) }.ToJsonString()]);
        var invocation = new ClaudeCliInvocation(
            ClaudeCliConfiguration.ResolveExecutable(connection.Endpoint),
            arguments,
            BuildPrompt(request),
            Environment.CurrentDirectory)
        {
            MaxOutputTokens = request.MaxOutputTokens,
            AccountToken = ClaudeCliEnvironment.AccountToken(LlmCredential.Parse(connection.Credential))
        };

        // Usage deltas are emitted only while the resolved capabilities allow them, so an override
        // can silence them without changing the parsing.
        var usage = new ClaudeStreamUsage(capabilities.SupportsUsageDeltas != InferenceSupport.Unsupported);
        var text = new StringBuilder();
        // Holds the first "result" line; once set, later output lines are skipped, but the loop
        // keeps reading so the completion event is still collected.
        JsonElement? result = null;
        ClaudeCliProcessResult? completed = null;
        var events = runner.StreamAsync(invocation, cancellationToken).WithCancellation(cancellationToken);
        // The enumerator is driven by hand because C# does not allow yield return inside a try
        // block that has a catch clause, and only MoveNextAsync needs the catch.
        await using var reader = events.GetAsyncEnumerator();
        while (true)
        {
            try
            {
                if (!await reader.MoveNextAsync()) break;
            }
            catch (ClaudeCliUnavailableException error)
            {
                // Only the runner's unavailability is translated; any other exception from the
                // runner passes through unchanged.
                throw ClaudeCliConfiguration.Unavailable(error);
            }
            // The completion event only records the exit code; the loop continues so the
            // enumeration ends on its own.
            if (reader.Current is ClaudeCliProcessCompleted end)
            {
                completed = end.Result;
                continue;
            }
            // Skips non-output events, empty lines and everything after the result line.
            if (reader.Current is not ClaudeCliOutputLine { Line: { Length: > 0 } line } || result is not null) continue;
            JsonElement root;
            // Lines that are not JSON are ignored; Clone makes the element independent of the
            // parsed document.
            try { root = JsonDocument.Parse(line).RootElement.Clone(); }
            catch (JsonException) { continue; }
            // The result line is not passed to Observe; usage is finished first and the final
            // usage is read from this line later.
            if (LlmJson.GetString(root, "type") == "result")
            {
                usage.Finish();
                result = root;
                continue;
            }
            // Every other line goes to the usage tracker first, so one line can yield both a usage
            // delta and a content delta.
            if (usage.Observe(root) is { } delta) yield return delta;
            // Only lines shaped like {"event":{"type":"content_block_delta","delta":{...}}} go on;
            // for a delta of {"type":"text_delta","text":"Hi"} the text "Hi" is appended and
            // yielded.
            if (LlmJson.GetObject(root, "event") is not JsonElement @event
                || LlmJson.GetString(@event, "type") != "content_block_delta"
                || LlmJson.GetObject(@event, "delta") is not JsonElement part) continue;
            switch (LlmJson.GetString(part, "type"))
            {
                case "text_delta" when LlmJson.GetString(part, "text") is { Length: > 0 } piece:
                    text.Append(piece);
                    yield return new LlmTextDeltaEvent(piece);
                    break;
                // Reasoning text is forwarded but not accumulated, so it never becomes part of the
                // final Text.
                case "thinking_delta" when LlmJson.GetString(part, "thinking") is { Length: > 0 } thought:
                    yield return new LlmReasoningDeltaEvent(thought, true);
                    break;
            }
        }

        // Without a completion event the exit code is unknown, so the error is reported as an
        // invalid response.
        if (completed is null)
            throw new LlmProviderException("Claude CLI returned no process completion event.", Transport, providerCode: "claude_cli_invalid_response");
        var credential = LlmCredential.Parse(connection.Credential);
        // No result line: exit code 1 gives provider code claude_cli_exit_1, while exit code 0
        // gives claude_cli_invalid_response.
        if (result is not { } final)
        {
            throw new LlmProviderException(
                completed.ExitCode != 0
                    ? $"Claude CLI exited with code {completed.ExitCode}."
                    : "Claude CLI returned no result.",
                Transport,
                providerCode: completed.ExitCode != 0 ? $"claude_cli_exit_{completed.ExitCode}" : "claude_cli_invalid_response");
        }
        // Only a JSON true for is_error counts as a failure; the detail text, built with the
        // credential, also decides whether the error is flagged as context overflow.
        if (final.TryGetProperty("is_error", out var failed) && failed.ValueKind == JsonValueKind.True)
        {
            var detail = ClaudeCliConfiguration.ErrorDetail(final, credential);
            throw new LlmProviderException("Claude CLI reported a provider error." + detail, Transport,
                providerCode: "claude_cli_error", isContextOverflow: ClaudeOverflow.IsContextOverflow(detail));
        }
        // Used as the text only when nothing streamed; a missing "result" property becomes an
        // empty answer.
        var answer = LlmJson.GetString(final, "result") ?? string.Empty;
        // A reply that streamed no deltas still reaches the caller once, before the completion.
        if (text.Length == 0 && answer.Length > 0) yield return new LlmTextDeltaEvent(answer);
        // Streamed text wins over the result text; FinishReason falls back to "completed", and the
        // diagnostics always report status 200 because no HTTP call is made.
        yield return new LlmChatCompletionEvent(new LlmChatResult
        {
            Text = text.Length > 0 ? text.ToString() : answer,
            Status = LlmCompletionStatus.Completed,
            FinishReason = LlmJson.GetString(final, "stop_reason") ?? "completed",
            Usage = ClaudeStreamUsage.ReadFinal(final),
            ProviderResponseId = LlmJson.GetString(final, "session_id"),
            Diagnostics = new LlmProviderDiagnostics(200, null, null)
        });
    }

    /// <summary>
    /// The models come from the CLI's own catalog: a session is started, asked to initialize, and
    /// its reply projected; the session is ended at once.
    /// </summary>
    public async Task<IReadOnlyList<LlmModel>> ListModelsAsync(LlmConnection connection, CancellationToken cancellationToken = default)
    {
        ClaudeCliConfiguration.ValidateConnection(connection);
        IClaudeCliSessionProcess process;
        try
        {
            // The session reads stream-json input so control requests can be written to it, and
            // --no-session-persistence keeps this throwaway session from being stored.
            process = await sessions.StartAsync(new ClaudeCliSessionInvocation(
                ClaudeCliConfiguration.ResolveExecutable(connection.Endpoint),
                ["--verbose", "--input-format", "stream-json", "--output-format", "stream-json", .. ClaudeCliConfiguration.IsolationArguments, "--no-session-persistence"],
                Environment.CurrentDirectory)
            { AccountToken = ClaudeCliEnvironment.AccountToken(LlmCredential.Parse(connection.Credential)) }, cancellationToken);
        }
        catch (ClaudeCliUnavailableException error)
        {
            throw ClaudeCliConfiguration.Unavailable(error);
        }
        // Disposing the session ends the process whether the catalog was returned, a rejection was
        // thrown or the output ran out.
        await using (process)
        {
            // A fresh id ties the reply to this request; responses carrying any other id are
            // skipped at the check below.
            var requestId = Guid.NewGuid().ToString("N");
            await process.WriteLineAsync(ClaudeCliControlProtocol.Request(requestId, new JsonObject { ["subtype"] = "initialize" }).ToJsonString(), cancellationToken);
            // ReadLineAsync returning null means the process closed its output; the loop then
            // falls through to the error after the block.
            while (await process.ReadLineAsync(cancellationToken) is { } line)
            {
                JsonElement root;
                try { root = JsonDocument.Parse(line).RootElement.Clone(); }
                catch (JsonException) { continue; }
                if (!ClaudeCliControlProtocol.TryReadResponse(root, out var id, out var response) || id != requestId) continue;
                if (ClaudeCliControlProtocol.IsRejected(response))
                    throw new LlmProviderException("Claude CLI rejected the model catalog request.", Transport, providerCode: "claude_cli_model_initialization_failed");
                // The control response's payload is projected against the connection's catalog to
                // form the model list.
                return ClaudeCliModelCatalog.Project(ClaudeCliControlProtocol.Payload(response), connection.Catalog);
            }
        }
        throw new LlmProviderException("Claude CLI ended before it listed its models.", Transport, providerCode: "claude_cli_model_initialization_failed");
    }

    /// <summary>
    /// The CLI's own sign-in, as <c>claude auth status --json</c> reports it: signed in when it
    /// reports <c>loggedIn</c>; a CLI that cannot be started is not installed.
    /// </summary>
    public async Task<ExternalAuthenticationState> CheckAuthenticationAsync(LlmConnection connection, CancellationToken cancellationToken = default)
    {
        ClaudeCliConfiguration.ValidateConnection(connection);
        ClaudeCliProcessResult result;
        try
        {
            // The command gets empty input; its exit code is not checked, and only standard output
            // decides the state.
            result = await runner.RunAsync(new ClaudeCliInvocation(
                ClaudeCliConfiguration.ResolveExecutable(connection.Endpoint), ["auth", "status", "--json"], string.Empty, Environment.CurrentDirectory)
            { AccountToken = ClaudeCliEnvironment.AccountToken(LlmCredential.Parse(connection.Credential)) }, cancellationToken);
        }
        catch (ClaudeCliUnavailableException)
        {
            // A CLI that cannot be started is reported as not installed rather than as an error.
            return ExternalAuthenticationState.NotInstalled;
        }
        try
        {
            using var status = JsonDocument.Parse(result.StandardOutput);
            // Signed in only when the root is an object whose loggedIn is JSON true; a missing
            // property, false or the string "true" all count as signed out.
            return status.RootElement.ValueKind == JsonValueKind.Object && status.RootElement.TryGetProperty("loggedIn", out var signedIn)
                && signedIn.ValueKind == JsonValueKind.True ? ExternalAuthenticationState.SignedIn : ExternalAuthenticationState.SignedOut;
        }
        catch (JsonException)
        {
            // Output that is not JSON counts as signed out.
            return ExternalAuthenticationState.SignedOut;
        }
    }

    public string? EstimateDiagnostic => "Estimated with a tokenizer that is not this model's; the CLI's own framing is not counted.";

    /// <summary>Counts the prompt text that print mode would send for the request (the agent client's context status).</summary>
    public ValueTask<ContextEstimate?> EstimateAsync(LlmConnection connection, LlmChatRequest request, IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources, CancellationToken cancellationToken)
    {
        request = LlmRequestNormalizer.Normalize(connection, request, GetCapabilities(connection, request.ModelId));
        // An empty request is counted as 0 tokens here, because BuildPrompt would throw for it.
        var empty = string.IsNullOrWhiteSpace(request.Instructions) && request.Messages.Count == 0;
        return ValueTask.FromResult<ContextEstimate?>(new ContextEstimate(empty ? 0 : LocalTokenCount.Count(BuildPrompt(request))));
    }

    /// <summary>The whole request as one prose prompt: the CLI's print mode has no role syntax.</summary>
    private static string BuildPrompt(LlmChatRequest request)
    {
        // Same emptiness rule as EstimateAsync; in StreamAsync this throws before any process is
        // started.
        if (string.IsNullOrWhiteSpace(request.Instructions) && request.Messages.Count == 0)
            throw new ArgumentException("A prompt requires instructions or at least one message.", nameof(request));
        var prompt = new StringBuilder();
        // With instructions "Be brief" and messages, the prompt reads INSTRUCTIONS, then Be brief,
        // a blank line, then CONVERSATION followed by the transcript; either section is left out
        // when it is empty.
        if (!string.IsNullOrWhiteSpace(request.Instructions))
        {
            prompt.AppendLine("INSTRUCTIONS");
            prompt.AppendLine(request.Instructions.Trim());
            prompt.AppendLine();
        }
        if (request.Messages.Count > 0)
        {
            prompt.AppendLine("CONVERSATION");
            TranscriptText.Append(prompt, request.Messages);
        }
        return prompt.ToString();
    }
}
