/*
 * Connects a local model command-line tool, run as agy, to the chat, model-listing, sign-in check,
 * account-usage and context-estimate interfaces. Each chat request is normalized by Prepare,
 * checked by ValidateRequest and flattened by BuildPrompt into one plain-text prompt. The
 * effective capabilities then pick between two paths: a streaming run that sends the prompt on
 * standard input and parses JSON lines one at a time, or CompleteAsync, which passes the prompt as
 * a -p argument and reads a single JSON envelope. Every process launch goes through InvokeAsync or
 * InvokeStreamingAsync, which create a throwaway working directory, optionally write a schema file
 * into it, run the injected runner, turn runner failures into LlmProviderException and delete the
 * directory. Non-zero exits become exceptions through CreateExitException, and CLI result statuses
 * become chat results or errors in BuildResult.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Every public entry that launches the CLI first validates the connection, either through
/// GetCapabilities or by calling ValidateConnection directly.
/// </summary>
internal sealed class AntigravityCliLlmClient : ILlmClient, ILlmAccountUsageClient, IExternalLlmAuthenticationProbe,
    ILlmContextEstimator
{
    /// <summary>
    /// Upper bound in UTF-8 bytes for a prompt passed as a single process argument on non-Windows
    /// systems, compared in EnsurePromptFitsArgument.
    /// </summary>
    internal const int MaximumUnixArgumentBytes = 131071;
    /// <summary>
    /// Upper bound in UTF-16 characters for the same prompt argument on Windows, where the check
    /// counts string length rather than bytes.
    /// </summary>
    internal const int MaximumWindowsArgumentCharacters = 30000;

    /// <summary>
    /// Starts the CLI process; only InvokeAsync and InvokeStreamingAsync use it.
    /// </summary>
    private IAntigravityCliRunner runner;
    /// <summary>
    /// Supplies the base folder whose scratch subfolder holds each call's temporary working
    /// directory.
    /// </summary>
    private ILlmDataFolder dataFolder;

    public AntigravityCliLlmClient(IAntigravityCliRunner runner, ILlmDataFolder dataFolder)
    {
        this.runner = runner;
        this.dataFolder = dataFolder;
    }

    public LlmTransport Transport => LlmTransport.GoogleAntigravityCli;
    public LlmProviderDefinition ProviderDefinition => AntigravityDefinition.Value;

    /// <summary>
    /// Also validates the connection, because ResolveCapabilities begins with ValidateConnection.
    /// </summary>
    public LlmProviderCapabilities GetCapabilities(LlmConnection connection, string? modelId = null)
        => ResolveCapabilities(connection, modelId);

    /// <summary>
    /// Starts from the static Capabilities, applies connection and model overrides, then narrows
    /// reasoning levels per model id. Last, it forces the sampling, tool, image, document,
    /// stop-sequence and JSON-object settings off, so no override can switch them on.
    /// </summary>
    internal static LlmProviderCapabilities ResolveCapabilities(
        LlmConnection connection,
        string? modelId)
    {
        ValidateConnection(connection);
        var effective = LlmCapabilityOverrideLookup.Apply(Capabilities, connection, modelId, offersUsageDeltas: true);
        // A model id whose name fixes one effort maps to that single level, so an id ending in
        // -low allows only Low. Any other id yields null and keeps the overridden level list
        // unchanged.
        var specific = modelId switch
        {
            "gemini-3.8-flash-low" or "gemini-3.7-flash-low" or "gemini-3.6-flash-low"
                or "gemini-3.1-pro-low" => LlmReasoningLevel.Low,
            "gemini-3.8-flash-medium" or "gemini-3.7-flash-medium" or "gemini-3.6-flash-medium" or "gpt-oss-120b-medium" => LlmReasoningLevel.Medium,
            "gemini-3.1-pro-high" or "gemini-3.8-flash-high" or "gemini-3.7-flash-high" or "gemini-3.6-flash-high" => LlmReasoningLevel.High,
            _ => (LlmReasoningLevel?)null
        };

        // Two listed model ids get an empty level set. MapReasoning checks the same two ids before
        // anything else, because its empty-set fallback would otherwise swap their empty list for
        // the family levels.
        return effective with
        {
            ReasoningLevels = modelId is "claude-sonnet-4-6" or "claude-opus-4-6-thinking"
                ? LlmReasoningEffort.Levels()
                : specific is { } level
                    ? LlmReasoningEffort.Levels(level)
                    : effective.ReasoningLevels,
            SupportsJsonObject = InferenceSupport.Unsupported,
            SupportsTemperature = InferenceSupport.Unsupported,
            SupportsTopP = InferenceSupport.Unsupported,
            SupportsTopK = InferenceSupport.Unsupported,
            SupportsSeed = InferenceSupport.Unsupported,
            SupportsPresencePenalty = InferenceSupport.Unsupported,
            SupportsFrequencyPenalty = InferenceSupport.Unsupported,
            MaxStopSequences = 0,
            SupportsToolUse = InferenceSupport.Unsupported, SupportsPromptImages = InferenceSupport.Unsupported,
            SupportsPromptDocuments = InferenceSupport.Unsupported,
            RichContentSupported = RichContentRoutes.TextOnly
        };
    }

    /// <summary>
    /// Chooses the level sent as --effort. It returns null when no level was requested or the model
    /// takes none; otherwise it returns the first entry of a preference order that the model
    /// supports.
    /// </summary>
    internal static LlmReasoningLevel? MapReasoning(LlmConnection connection, string modelId,
        LlmReasoningLevel? requested)
    {
        if (requested is null || modelId is "claude-sonnet-4-6" or "claude-opus-4-6-thinking")
        {
            return null;
        }

        var supported = ResolveCapabilities(connection, modelId).ReasoningLevels;
        // Older stored models may predate reasoning capability synchronization.
        // Fall back to the provider-family vocabulary while preserving an
        // explicitly restricted model-specific choice.
        if (supported.Count is 0) supported = Capabilities.ReasoningLevels;
        // The order starts at the requested level and steps down before stepping up, except that
        // None, Minimal and Low share one order starting at Low. Example: High requested for a
        // model that allows only Low gives the order High, Medium, Low, and Low is returned.
        var order = requested is LlmReasoningLevel.None or LlmReasoningLevel.Minimal or LlmReasoningLevel.Low
            ? new[] { LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High,
                LlmReasoningLevel.ExtraHigh, LlmReasoningLevel.Maximum }
            : requested is LlmReasoningLevel.Medium
                ? new[] { LlmReasoningLevel.Medium, LlmReasoningLevel.Low, LlmReasoningLevel.High,
                    LlmReasoningLevel.ExtraHigh, LlmReasoningLevel.Maximum }
            : requested is LlmReasoningLevel.High
                ? new[] { LlmReasoningLevel.High, LlmReasoningLevel.Medium, LlmReasoningLevel.Low,
                    LlmReasoningLevel.ExtraHigh, LlmReasoningLevel.Maximum }
                : requested is LlmReasoningLevel.ExtraHigh
                    ? new[] { LlmReasoningLevel.ExtraHigh, LlmReasoningLevel.High, LlmReasoningLevel.Medium,
                        LlmReasoningLevel.Low, LlmReasoningLevel.Maximum }
                    : requested is LlmReasoningLevel.Maximum
                        ? new[] { LlmReasoningLevel.Maximum, LlmReasoningLevel.ExtraHigh, LlmReasoningLevel.High,
                            LlmReasoningLevel.Medium, LlmReasoningLevel.Low }
                        : null;
        // A requested value outside the handled ones has no order and is rejected instead of being
        // mapped to a nearby level.
        if (order is null) throw new ArgumentOutOfRangeException(nameof(requested));
        foreach (var candidate in order)
        {
            if (supported.Contains(candidate)) return candidate;
        }

        // Reached only when the supported list holds none of the five levels, for example when it
        // lists only None or Minimal.
        throw new NotSupportedException(
            "The selected Antigravity native choices contain no mapped CLI effort.");
    }

    /// <summary>
    /// On the streaming path it yields usage-delta, activity and text-delta events as the CLI
    /// reports steps, then one completion event. Exit failures, malformed lines and a missing
    /// result are raised only after the process has reported completion.
    /// </summary>
    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmConnection connection,
        LlmChatRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var descriptor = GetCapabilities(connection, request.ModelId);
        // Prepare must run before ValidateRequest and BuildPrompt, so that both see the normalized
        // request and the mapped effort level.
        request = Prepare(connection, request, descriptor);
        var enforcement = ValidateRequest(request, descriptor);
        var prompt = BuildPrompt(request, enforcement);
        // The schema goes to the CLI only under provider enforcement; under local validation,
        // BuildPrompt writes it into the prompt text instead.
        var providerSchema = enforcement == LlmStructuredOutputEnforcement.ProviderJsonSchema
            ? request.StructuredOutput?.Schema
            : null;
        var executable = ResolveExecutable(connection.Endpoint);

        // Taken when the effective capabilities, after overrides, mark streaming unsupported; the
        // whole answer comes from one process run and is replayed as events.
        if (descriptor.SupportsStreaming == InferenceSupport.Unsupported)
        {
            var complete = await CompleteAsync(
                executable, prompt, request, enforcement, providerSchema, cancellationToken);
            foreach (var completeEvent in CompleteResponseEvents.From(complete, []))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return completeEvent;
            }
            yield break;
        }

        // In streaming mode the prompt travels on standard input, wrapped by AntigravityProtocol,
        // so the argument-size limits do not apply.
        var stdin = BuildStandardInput(prompt);
        // Stream-json is used in both directions; sandboxing and disabled slash commands are
        // passed on every chat run, as in CompleteAsync.
        var arguments = new List<string>
        {
            "--input-format", "stream-json",
            "--output-format", "stream-json",
            "--sandbox", "--disable-slash-commands"
        };
        AddModelArguments(arguments, request);

        // Loop state: response holds the first terminal result line, completed holds the process
        // result, malformed holds the exception from the first unreadable line, and sawTextDelta
        // records whether any text was already streamed.
        ParsedResponse? response = null;
        AntigravityCliProcessResult? completed = null;
        LlmProviderException? malformed = null;
        var sawTextDelta = false;
        // Its Record result decides whether a step's text and activity are shown, and its Usage
        // total feeds the usage-delta calculator.
        var ledger = new AntigravityStepLedger(0, null);
        // Built with a flag saying whether usage deltas are enabled for this connection and model.
        var usageDeltas = new UsageDeltas(descriptor.SupportsUsageDeltas != InferenceSupport.Unsupported);

        await foreach (var item in InvokeStreamingAsync(
            executable, arguments, stdin, providerSchema, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The completion event is checked before the response guard, so it is kept even when
            // it arrives after a result line.
            if (item is AntigravityCliProcessCompleted completion)
            {
                completed = completion.Result;
                continue;
            }
            // Once a terminal result is held, every later output line is ignored, including
            // malformed ones.
            if (response is not null ||
                item is not AntigravityCliOutputLine output || string.IsNullOrWhiteSpace(output.Line)) continue;
            LlmUsageDeltaEvent? deltaEvent = null;
            var includeOutput = true;
            ParsedStreamLine parsed;
            try
            {
                parsed = AntigravityCliLlmClient.ParseStreamLine(
                    output.Line, providerSchema is not null);
                if (response is null && parsed.Step is { } step)
                {
                    // When Record returns false, the step's activity and text are suppressed,
                    // though a usage delta may still be emitted for it.
                    includeOutput = ledger.Record(step);
                    deltaEvent = usageDeltas.Next(ledger.Usage);
                }
            }
            catch (InvalidDataException exception)
            {
                throw new LlmProviderException(
                    "Antigravity CLI reported conflicting step data.",
                    Transport,
                    providerCode: "antigravity_cli_invalid_response",
                    innerException: exception);
            }
            catch (LlmProviderException exception) when (exception.ProviderCode == "antigravity_cli_invalid_json")
            {
                // Preserve a valid complete line that precedes a later
                // malformed one. If that first line is invalid, keep this
                // diagnostic for the exit-status branch below.
                malformed ??= exception;
                // Skipping the bad line lets a later result line still be read.
                continue;
            }
            if (deltaEvent is not null)
            {
                yield return deltaEvent;
            }
            if (includeOutput && !string.IsNullOrEmpty(parsed.Activity))
            {
                yield return new LlmActivityEvent(parsed.Activity);
            }

            if (includeOutput && !string.IsNullOrEmpty(parsed.TextDelta))
            {
                sawTextDelta = true;
                yield return new LlmTextDeltaEvent(parsed.TextDelta);
            }
            // The first result line ends output processing through the guard at the top of the
            // loop.
            if (parsed.Response is not null)
            {
                response = parsed.Response;
            }
        }

        // Without a completion event the exit status is unknown, so even a received result is
        // rejected.
        if (completed is null)
        {
            throw new LlmProviderException(
                "Antigravity CLI returned no process completion event.",
                Transport,
                providerCode: "antigravity_cli_invalid_response");
        }
        if (completed.ExitCode != 0 || completed.StandardInputError is not null)
        {
            // A structurally complete diagnostic is more precise than a later,
            // self-terminated process result. A malformed diagnostic remains a
            // terminal response-shape failure.
            throw CreateExitException(completed, response?.Error);
        }
        // A malformed line seen before the result fails the call even when a valid result followed
        // it.
        if (malformed is not null)
        {
            throw malformed;
        }
        if (response is null)
        {
            throw new LlmProviderException(
                "Antigravity CLI returned no terminal result event.",
                Transport,
                providerCode: "antigravity_cli_invalid_response");
        }

        // BuildResult runs before the text fallback, so error statuses throw before any text is
        // yielded.
        var result = BuildResult(response, request, enforcement);
        // When nothing was streamed, for example because a preferred schema output suppresses step
        // text, the whole response text is yielded as one delta so consumers still receive it.
        if (!sawTextDelta && response.Text.Length > 0)
        {
            yield return new LlmTextDeltaEvent(response.Text);
        }

        yield return new LlmChatCompletionEvent(result);
    }

    /// <summary>
    /// One-shot run: the prompt is passed as the -p argument, and a single JSON envelope is read
    /// from standard output.
    /// </summary>
    private async Task<LlmChatResult> CompleteAsync(
        string executable,
        string prompt,
        LlmChatRequest request,
        LlmStructuredOutputEnforcement? enforcement,
        JsonElement? providerSchema,
        CancellationToken cancellationToken)
    {
        // Checked before launching, because the prompt itself becomes a process argument.
        EnsurePromptFitsArgument(executable, prompt);
        var arguments = new List<string>
        {
            "-p", prompt,
            "--output-format", "json", "--sandbox", "--disable-slash-commands"
        };
        AddModelArguments(arguments, request);
        // No standard input is sent in one-shot mode; when the provider enforces the schema,
        // InvokeAsync adds it as a file argument.
        var result = await InvokeAsync(executable, arguments, null, providerSchema, cancellationToken);
        if (result.ExitCode != 0 || result.StandardInputError is not null)
        {
            throw CreateExitException(result);
        }

        // ToParsedResponse then picks structured JSON or prose, exactly as the streaming path
        // does.
        var response = AntigravityProtocol.ParseResultEnvelope(result.StandardOutput);
        return BuildResult(ToParsedResponse(response, providerSchema is not null), request, enforcement);
    }

    /// <summary>
    /// Example: on a non-Windows system, a 50,000-character all-ASCII prompt counts 50,000 bytes
    /// and passes; on Windows the same prompt exceeds the character bound and is rejected.
    /// </summary>
    internal static void EnsurePromptFitsArgument(string executable, string prompt)
    {
        // On Windows a script (`.cmd`/`.bat`) cannot carry the prompt at all, and
        // native binaries are bounded in characters; elsewhere the bound is in bytes.
        var extension = Path.GetExtension(executable);
        var fits = OperatingSystem.IsWindows()
            ? !string.Equals(extension, ".cmd", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".bat", StringComparison.OrdinalIgnoreCase) &&
                prompt.Length <= MaximumWindowsArgumentCharacters
            : Encoding.UTF8.GetByteCount(prompt) <= MaximumUnixArgumentBytes;
        if (!fits)
        {
            throw new NotSupportedException(
                "The Antigravity CLI takes a non-streaming prompt as a process argument, and this prompt is too long for one. Turn streaming on for this connection.");
        }
    }

    /// <summary>
    /// The auto entry added by ListModelsAsync sends no --model flag; the effort word comes from
    /// the level MapReasoning chose.
    /// </summary>
    private static void AddModelArguments(List<string> arguments, LlmChatRequest request)
    {
        if (!string.Equals(request.ModelId, "auto", StringComparison.OrdinalIgnoreCase))
        {
            arguments.AddRange(["--model", request.ModelId]);
        }

        if (request.ReasoningLevel is { } level)
        {
            arguments.AddRange(["--effort", LlmReasoningEffort.Word(level)]);
        }
    }

    private LlmChatResult BuildResult(
        ParsedResponse response,
        LlmChatRequest request,
        LlmStructuredOutputEnforcement? enforcement)
    {
        // SUCCESS completes the turn. Four error statuses throw. Any other value, including an
        // empty one, yields a Failed result whose finish reason is the raw status, or null when it
        // is empty.
        var success = string.Equals(response.Status, "SUCCESS", StringComparison.OrdinalIgnoreCase);
        if (string.Equals(response.Status, "ERROR", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(response.Status, "INVALID", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(response.Status, "CANCELED", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(response.Status, "INTERRUPTED", StringComparison.OrdinalIgnoreCase))
        {
            throw new LlmProviderException(
                "Antigravity CLI reported a provider error." +
                (response.Error is null ? string.Empty : " CLI detail: " + response.Error),
                Transport,
                providerCode: "antigravity_cli_error");
        }

        // Diagnostics carry a fixed 200 status. The enforcement! dereference relies on
        // ValidateRequest having resolved an enforcement whenever StructuredOutput is set on the
        // same request.
        return new LlmChatResult
        {
            Text = response.Text,
            Status = success ? LlmCompletionStatus.Completed : LlmCompletionStatus.Failed,
            FinishReason = success ? "completed" :
                response.Status.Length is 0 ? null : response.Status,
            Usage = response.Usage,
            ProviderResponseId = response.ConversationId,
            // Provider status, not the local validator's verdict, decides whether a
            // completed turn even carries a structured result.
            StructuredOutput = success && request.StructuredOutput is not null
                ? StructuredOutput.Validate(response.Text, request.StructuredOutput, enforcement!.Value)
                : null,
            Diagnostics = new LlmProviderDiagnostics(200, null, null)
        };
    }

    public async Task<IReadOnlyList<LlmModel>> ListModelsAsync(LlmConnection connection,
        CancellationToken cancellationToken = default)
    {
        // An override that disables listing returns an empty list without launching the CLI.
        if (GetCapabilities(connection).SupportsModelListing is InferenceSupport.Unsupported)
        {
            return [];
        }

        var result = await InvokeAsync(
            ResolveExecutable(connection.Endpoint), ["models"], null, null, cancellationToken);
        if (result.ExitCode != 0)
        {
            throw CreateExitException(result);
        }

        var models = ParseModels(result.StandardOutput, connection);
        // An empty list after a clean exit is treated as incomplete sign-in, matching how
        // CheckAuthenticationAsync reads the same output.
        if (models.Count is 0)
        {
            throw new LlmProviderException(
                "Antigravity CLI returned no available models. Complete sign-in by running agy in a terminal.",
                Transport,
                providerCode: "antigravity_cli_no_models");
        }
        // The auto entry is placed ahead of the parsed models; AddModelArguments sends no --model
        // flag for it.
        var selection = new LlmModel(
            "auto", "Auto (Antigravity CLI)", "Google", null);
        return [selection, .. models];
    }

    public async Task<ExternalAuthenticationState> CheckAuthenticationAsync(
        LlmConnection connection,
        CancellationToken cancellationToken = default)
    {
        ValidateConnection(connection);
        try
        {
            var result = await InvokeAsync(
                ResolveExecutable(connection.Endpoint), ["models"], null, null, cancellationToken);
            // Signed in only when the models command exits with 0 and at least one line parses as
            // a model. A non-zero exit or an empty list means signed out, while other provider
            // errors, such as an exit timeout, propagate.
            return result.ExitCode is 0 && ParseModels(result.StandardOutput).Count > 0
                ? ExternalAuthenticationState.SignedIn
                : ExternalAuthenticationState.SignedOut;
        }
        catch (LlmProviderException exception) when (
            string.Equals(exception.ProviderCode, "antigravity_cli_not_found", StringComparison.Ordinal))
        {
            // Only the not-found code raised by InvokeAsync maps to NotInstalled.
            return ExternalAuthenticationState.NotInstalled;
        }
    }

    public async Task<LlmAccountUsageSnapshot> GetAccountUsageAsync(
        LlmConnection connection,
        CancellationToken cancellationToken = default)
    {
        // Called for the connection validation inside ResolveCapabilities; its result is not used.
        GetCapabilities(connection);
        // Runs the usage command in print mode and expects a JSON envelope with status and
        // response fields.
        var result = await InvokeAsync(ResolveExecutable(connection.Endpoint),
            ["--output-format", "json", "--print=/usage"], null, null, cancellationToken);
        if (result.ExitCode is not 0 || result.StandardInputError is not null)
        {
            throw CreateExitException(result);
        }

        try
        {
            using var document = JsonDocument.Parse(result.StandardOutput);
            var root = document.RootElement;
            // A missing or non-string status becomes empty and is treated as an error below.
            var status = root.TryGetProperty("status", out var statusValue) &&
                statusValue.ValueKind is JsonValueKind.String
                    ? statusValue.GetString() ?? string.Empty
                    : string.Empty;
            if (!status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                var error = AntigravityProtocol.ReadError(root);
                throw new LlmProviderException(
                    "Antigravity CLI reported an account-usage error. Run agy in a terminal to verify sign-in." +
                        (error is null ? string.Empty : " CLI detail: " + error),
                    Transport, providerCode: "antigravity_cli_usage_error");
            }

            // Raised as JsonException so that the catch below reports it as invalid account-usage
            // JSON.
            if (!root.TryGetProperty("response", out var response) ||
                response.ValueKind is not JsonValueKind.String)
            {
                throw new JsonException("The response property is missing.");
            }

            // The command only prints to standard output. Never append standard
            // error, account email, token-like values, or a complete provider
            // response to user-visible diagnostics.
            return AntigravityAccountUsageParser.Parse(
                AccountUsageSanitizer.Sanitize(response.GetString() ?? string.Empty),
                DateTimeOffset.UtcNow);
        }
        catch (JsonException exception)
        {
            throw new LlmProviderException(
                "Antigravity CLI returned invalid account-usage JSON.", Transport,
                providerCode: "antigravity_cli_invalid_account_usage", innerException: exception);
        }
        catch (FormatException exception)
        {
            // A FormatException raised inside the try shares the invalid-usage provider code with
            // JSON errors.
            throw new LlmProviderException(
                "Antigravity CLI returned an unrecognized account-usage report.",
                Transport,
                providerCode: "antigravity_cli_invalid_account_usage",
                innerException: exception);
        }
    }

    private async Task<AntigravityCliProcessResult> InvokeAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string? standardInput,
        JsonElement? schema,
        CancellationToken cancellationToken)
    {
        // Each call gets a fresh working directory under the scratch subfolder, and the finally
        // block deletes it whether the run succeeds or fails.
        var workingDirectory = CreateWorkingDirectory(await dataFolder.ReadAsync(cancellationToken));
        try
        {
            // When a schema is given, its file is written into that directory before launch, so it
            // exists for the whole run and is removed with the directory.
            var effectiveArguments = await WithSchemaAsync(arguments, schema, workingDirectory, cancellationToken);
            return await runner.RunAsync(
                new AntigravityCliInvocation(
                    executable, effectiveArguments, standardInput, workingDirectory), cancellationToken);
        }
        catch (AntigravityCliUnavailableException exception)
        {
            throw new LlmProviderException(
                "Antigravity CLI was not found. Install agy, run it once, and complete Google sign-in.",
                Transport,
                providerCode: "antigravity_cli_not_found",
                innerException: exception);
        }
        catch (CliProcessTerminationException exception)
        {
            throw ExitTimeout(exception);
        }
        finally
        {
            CliInfrastructure.DeleteWorkingDirectory(workingDirectory);
        }
    }

    private async IAsyncEnumerable<AntigravityCliProcessEvent> InvokeStreamingAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string? standardInput,
        JsonElement? schema,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var workingDirectory = CreateWorkingDirectory(await dataFolder.ReadAsync(cancellationToken));
        try
        {
            var effectiveArguments = await WithSchemaAsync(arguments, schema, workingDirectory, cancellationToken);
            var invocation = runner.StreamAsync(
                new AntigravityCliInvocation(
                    executable, effectiveArguments, standardInput, workingDirectory), cancellationToken);
            // The enumerator is driven by hand because C# forbids yield return inside a try block
            // that has a catch clause. Only MoveNextAsync sits inside the try, and the yield
            // follows it.
            var enumerator = invocation.GetAsyncEnumerator(cancellationToken);
            try
            {
                while (true)
                {
                    AntigravityCliProcessEvent item;
                    try
                    {
                        if (!await enumerator.MoveNextAsync()) break;
                        item = enumerator.Current;
                    }
                    catch (AntigravityCliUnavailableException exception)
                    {
                        throw new LlmProviderException(
                            "Antigravity CLI was not found. Install agy, run it once, and complete Google sign-in.",
                            Transport,
                            providerCode: "antigravity_cli_not_found",
                            innerException: exception);
                    }
                    catch (CliProcessTerminationException exception)
                    {
                        throw ExitTimeout(exception);
                    }

                    yield return item;
                }
            }
            finally
            {
                // A CliProcessTerminationException thrown during disposal gets the same
                // exit-timeout mapping as one thrown from MoveNextAsync.
                await DisposeRunnerAsync(enumerator);
            }
        }
        finally
        {
            // Runs only after the enumerator's disposal has finished.
            CliInfrastructure.DeleteWorkingDirectory(workingDirectory);
        }
    }

    /// <summary>
    /// The directory is created under the data folder's scratch subfolder, with the antigravity
    /// label passed to CliInfrastructure.
    /// </summary>
    internal static string CreateWorkingDirectory(string dataFolder)
        => CliInfrastructure.CreateWorkingDirectory(Path.Combine(dataFolder, "scratch"), "antigravity");

    /// <summary>
    /// Returns a copy, so the caller's list is never changed. With a schema, it writes the schema's
    /// raw JSON to output-schema.json and appends --json-schema with that path.
    /// </summary>
    private static async Task<List<string>> WithSchemaAsync(
        IReadOnlyList<string> arguments,
        JsonElement? schema,
        string workingDirectory,
        CancellationToken cancellationToken)
    {
        var effectiveArguments = new List<string>(arguments);
        if (schema is not null)
        {
            var schemaPath = Path.Combine(workingDirectory, "output-schema.json");
            await File.WriteAllTextAsync(schemaPath, schema.Value.GetRawText(), cancellationToken);
            effectiveArguments.AddRange(["--json-schema", schemaPath]);
        }
        return effectiveArguments;
    }

    private async ValueTask DisposeRunnerAsync(IAsyncEnumerator<AntigravityCliProcessEvent> enumerator)
    {
        try
        {
            await enumerator.DisposeAsync();
        }
        catch (CliProcessTerminationException exception)
        {
            throw ExitTimeout(exception);
        }
    }

    /// <summary>
    /// Keeps the runner's message after a fixed prefix and keeps the exception as the inner
    /// exception.
    /// </summary>
    private LlmProviderException ExitTimeout(CliProcessTerminationException exception)
        => new(
            "The Antigravity CLI did not exit after it was stopped. " + exception.Message,
            Transport,
            providerCode: "antigravity_cli_exit_timeout",
            innerException: exception);

    private static LlmChatRequest Prepare(
        LlmConnection connection, LlmChatRequest request, LlmProviderCapabilities capabilities)
    {
        // Continuation state is cleared on every message, so none of it reaches the normalizer or
        // the flattened prompt.
        request = request with { Messages = [.. request.Messages.Select(message => message with { ContinuationState = null })] };
        request = LlmRequestNormalizer.Normalize(connection, request, capabilities);
        // Mapping reads the normalized model id and level, so it must follow normalization.
        return request with { ReasoningLevel = MapReasoning(connection, request.ModelId, request.ReasoningLevel) };
    }

    private static LlmStructuredOutputEnforcement? ValidateRequest(
        LlmChatRequest request, LlmProviderCapabilities capabilities)
    {
        LlmClientBase.ValidateOperations(request, capabilities);
        // Any request-level provider option is rejected instead of being ignored.
        if (request.ProviderOptions.Count > 0)
        {
            throw new NotSupportedException(
                "Antigravity CLI request provider options are not supported.");
        }
        // Null enforcement means no structured output; otherwise
        // StructuredOutput.ResolveEnforcement chooses between provider and local checking.
        return request.StructuredOutput is null
            ? null
            : StructuredOutput.ResolveEnforcement(request.StructuredOutput, capabilities);
    }

    public string EstimateDiagnostic
        => "Estimated with a tokenizer that is not this model's; the CLI's own framing is not counted.";

    public ValueTask<ContextEstimate?> EstimateAsync(LlmConnection connection,
        LlmChatRequest request,
        IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources,
        CancellationToken cancellationToken)
        => ValueTask.FromResult(Estimate(connection, request, resources));

    /// <summary>
    /// Repeats the prepare, validate and prompt-building steps of StreamAsync, so the count covers
    /// exactly the prompt text the CLI would receive, without the standard-input wrapper.
    /// </summary>
    private ContextEstimate? Estimate(
        LlmConnection connection, LlmChatRequest request,
        IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources)
    {
        ArgumentNullException.ThrowIfNull(request);
        var capabilities = GetCapabilities(connection, request.ModelId);
        request = Prepare(connection, request, capabilities);
        var enforcement = ValidateRequest(request, capabilities);
        return new ContextEstimate(LocalTokenCount.Count(BuildPrompt(request, enforcement)), false, false);
    }

    // agy has no adjustable sampling, tool-history, stop-sequence, multimodal, or output-limit path.
    private static readonly LlmProviderCapabilities Capabilities = new()
    {
        OutputLimitEnforcement = LlmOutputLimitEnforcement.Unsupported,
        ToolHistory = LlmToolHistory.Text,
        SupportsStreaming = InferenceSupport.Supported,
        SupportsStreamingUsage = InferenceSupport.Supported,
        SupportsUsageDeltas = InferenceSupport.Supported,
        SupportsModelListing = InferenceSupport.Supported,
        SupportsAccountUsage = InferenceSupport.Supported,
        SupportsJsonSchema = InferenceSupport.Supported,
        SupportsJsonObject = InferenceSupport.Unsupported,
        ReasoningLevels = LlmReasoningEffort.Levels(
            LlmReasoningLevel.Low,
            LlmReasoningLevel.Medium,
            LlmReasoningLevel.High,
            LlmReasoningLevel.ExtraHigh,
            LlmReasoningLevel.Maximum),
        SupportsTemperature = InferenceSupport.Unsupported,
        SupportsToolUse = InferenceSupport.Unsupported,
        SupportsAgentSessions = InferenceSupport.Supported,
        SupportsAgentToolUse = InferenceSupport.Supported,
        Agent = AntigravityNativeAgent.Capabilities
    };

    // A prompt is deliberately the whole input: agy's prose input has no role syntax.
    private static string BuildPrompt(LlmChatRequest request, LlmStructuredOutputEnforcement? enforcement)
    {
        // Whitespace-only instructions count as absent, so a request needs either non-blank
        // instructions or at least one message.
        if (string.IsNullOrWhiteSpace(request.Instructions) && request.Messages.Count == 0)
        {
            throw new ArgumentException("A prompt requires instructions or at least one message.", nameof(request));
        }

        var prompt = new StringBuilder();
        // The prompt always opens with this line and a blank line, followed by the optional
        // INSTRUCTIONS, CONVERSATION and OUTPUT CONTRACT sections in that order. Example:
        // instructions Be brief with one message gives the opening line, a blank line,
        // INSTRUCTIONS, Be brief, a blank line, CONVERSATION and the transcript.
        prompt.AppendLine("Use no tools. Answer only from the information in this prompt.");
        prompt.AppendLine();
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

        if (request.StructuredOutput is { } output)
        {
            prompt.AppendLine();
            prompt.AppendLine("OUTPUT CONTRACT");
            prompt.Append("Return only one JSON value named '").Append(output.Name)
                .AppendLine("'. Do not use Markdown fences or include explanatory text.");
            if (!string.IsNullOrWhiteSpace(output.Description))
                prompt.AppendLine(output.Description.Trim());
            // The schema text is embedded only under local validation; under provider enforcement
            // it travels as the --json-schema file instead.
            if (enforcement == LlmStructuredOutputEnforcement.LocalValidationOnly)
            {
                prompt.AppendLine("The response will be checked locally against this JSON Schema:");
                prompt.AppendLine(output.Schema.GetRawText());
            }
        }

        return prompt.ToString();
    }

    private static string BuildStandardInput(string prompt) => AntigravityProtocol.WriteUserInput(prompt);

    private static ParsedStreamLine ParseStreamLine(string line, bool preferStructuredOutput)
    {
        switch (AntigravityProtocol.Parse(line))
        {
            case AntigravityInit:
                return new ParsedStreamLine(
                    null, null, "Provider connected; waiting for model output…");
            // Text is taken only from agent_response steps, and only when no schema output is
            // preferred. Every step still yields an activity, such as Model activity: agent
            // response.
            case AntigravityStep step:
                return new ParsedStreamLine(
                    preferStructuredOutput || !string.Equals(step.StepType, "agent_response", StringComparison.Ordinal)
                        ? null
                        : step.TextDelta,
                    null,
                    "Model activity: " + step.StepType.Replace('_', ' '), step);
            // A result line carries no text delta; its text reaches the consumer through the
            // completion event or through the fallback delta in StreamAsync.
            case AntigravityResult result:
                return new ParsedStreamLine(null, ToParsedResponse(result, preferStructuredOutput),
                    "Provider response received; validating recommendations…");
            // Other line kinds yield an all-null record, which the stream loop passes over without
            // emitting events.
            default:
                return new ParsedStreamLine(null, null, null);
        }
    }

    // Structured JSON wins when preferred and present; otherwise the prose response.
    private static ParsedResponse ToParsedResponse(AntigravityResult result, bool preferStructuredOutput)
    {
        var text = preferStructuredOutput && result.StructuredOutput is { } structured
            ? structured.GetRawText()
            : result.Response;
        // Both the streaming and the one-shot paths pass through here, so their usage goes through
        // the same AntigravityStepLedger.Normalize call.
        return new ParsedResponse(
            text, result.Status, result.ConversationId, AntigravityStepLedger.Normalize(result.Usage), result.Error);
    }

    /// <summary>
    /// Reads the plain-text listing line by line: the id is the text before the first space or tab,
    /// and the name is the trimmed rest. Example: model-a   Model A gives id model-a and name Model
    /// A.
    /// </summary>
    private static List<LlmModel> ParseModels(string output, LlmConnection? connection = null)
    {
        var models = new List<LlmModel>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        using var reader = new StringReader(output);
        while (reader.ReadLine() is { } rawLine)
        {
            var line = rawLine.Trim();
            var separator = line.IndexOfAny([' ', '\t']);
            // Lines with no separator, such as a bare word or a blank line, are skipped.
            if (separator <= 0) continue;
            var id = line[..separator];
            var name = line[separator..].Trim();
            // Ids containing characters other than letters, digits, hyphen, dot or underscore are
            // not read as models and are skipped, as are lines with an empty name.
            if (name.Length is 0 || !id.All(character => char.IsLetterOrDigit(character) ||
                    character is '-' or '.' or '_'))
            {
                continue;
            }

            // The first occurrence of an id wins, and later duplicates are dropped.
            if (seen.Add(id))
            {
                var owner = id.StartsWith("claude", StringComparison.OrdinalIgnoreCase)
                    ? "Anthropic via Google"
                    : "Google";
                // Capabilities stay null when no connection is given, as in
                // CheckAuthenticationAsync, which only counts the models.
                models.Add(new LlmModel(id, name, owner,
                    connection is null ? null : ResolveCapabilities(connection, id)));
            }
        }

        return models;
    }

    private static LlmProviderException CreateExitException(AntigravityCliProcessResult result,
        string? terminalError = null)
    {
        // Sign-in hints are keyed on case-insensitive substrings in either output stream.
        var authenticationRelated =
            result.StandardError.Contains("auth", StringComparison.OrdinalIgnoreCase) ||
            result.StandardError.Contains("login", StringComparison.OrdinalIgnoreCase) ||
            result.StandardError.Contains("credential", StringComparison.OrdinalIgnoreCase) ||
            result.StandardOutput.Contains("auth", StringComparison.OrdinalIgnoreCase) ||
            result.StandardOutput.Contains("login", StringComparison.OrdinalIgnoreCase) ||
            result.StandardOutput.Contains("credential", StringComparison.OrdinalIgnoreCase);
        var action = authenticationRelated
            ? " Run agy in a terminal and complete sign-in."
            : string.Empty;
        // Always keep a discovered CLI result error even when stdin lost its
        // race first. Fall back to sanitized process output when the process
        // record was malformed.
        var detail = terminalError ?? ReadExitError(result.StandardOutput) ??
            (authenticationRelated ? string.Empty : BuildProcessDiagnostic(result));
        // Example: exit code 3 with no stdin error gives the code antigravity_cli_exit_3. Any
        // stdin error replaces it with antigravity_cli_input_closed, while the message still
        // states the exit code.
        var inputDetail = result.StandardInputError is null
            ? string.Empty
            : " " + AntigravityProtocol.SanitizeDiagnostic(result.StandardInputError);
        var detailText = detail.Length is 0 ? string.Empty : " CLI detail: " + detail;
        var providerCode = result.StandardInputError is null
            ? $"antigravity_cli_exit_{result.ExitCode}"
            : "antigravity_cli_input_closed";
        // The detail also becomes the sanitized response body, which is left null when the detail
        // is empty.
        return new LlmProviderException(
            $"Antigravity CLI exited with code {result.ExitCode}.{inputDetail}{action}{detailText}",
            LlmTransport.GoogleAntigravityCli, providerCode: providerCode,
            sanitizedResponseBody: detail.Length is 0 ? null : detail);
    }

    /// <summary>
    /// Returns null when the output does not start with a brace or is not a JSON object, letting
    /// the caller fall back. Otherwise it reads the error from a nested result object when one
    /// exists, or else from the root.
    /// </summary>
    private static string? ReadExitError(string output)
    {
        if (!output.TrimStart().StartsWith('{')) return null;
        try
        {
            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            return root.ValueKind is JsonValueKind.Object
                ? AntigravityProtocol.ReadError(
                    LlmJson.GetObject(root, "result") ?? root)
                : null;
        }
        catch (JsonException)
        {
            // Output that starts like JSON but fails to parse yields a fixed message instead of
            // raw text.
            return "CLI exit output could not be read as a result envelope.";
        }
    }

    /// <summary>
    /// Uses standard error, or standard output only when standard error is blank; either way the
    /// text is sanitized.
    /// </summary>
    private static string BuildProcessDiagnostic(AntigravityCliProcessResult result)
        => AntigravityProtocol.SanitizeDiagnostic(string.IsNullOrWhiteSpace(result.StandardError)
            ? result.StandardOutput
            : result.StandardError);

    /// <summary>
    /// Accepts only the endpoint forms named in the message; the CliInfrastructure helper resolves
    /// them to a runnable path.
    /// </summary>
    internal static string ResolveExecutable(string? endpoint)
        => CliInfrastructure.ResolveExecutable(endpoint, "agy", "local://antigravity-cli",
            "Antigravity CLI endpoint must be 'agy', 'local://antigravity-cli', or an absolute executable path.");

    internal static void ValidateConnection(LlmConnection connection)
    {
        RuntimeInputAdmission.Validate(connection);
        ArgumentNullException.ThrowIfNull(connection);
        // A connection built for another transport is rejected before any option checks.
        if (connection.Transport != LlmTransport.GoogleAntigravityCli)
        {
            throw new ArgumentException(
                $"A {connection.Transport} connection cannot be used with the {LlmTransport.GoogleAntigravityCli} client.",
                nameof(connection));
        }

        // Headers and provider options are rejected outright instead of being dropped.
        if (connection.AdditionalHeaders.Count > 0 || connection.ProviderOptions.Count > 0)
        {
            throw new NotSupportedException(
                "Antigravity CLI owns its configuration and does not accept connection headers or provider options.");
        }
    }

    /// <summary>
    /// Shared view of a terminal result line or envelope, produced by ToParsedResponse and read by
    /// BuildResult and CreateExitException.
    /// </summary>
    private sealed record ParsedResponse(
        string Text,
        string Status,
        string? ConversationId,
        LlmUsage? Usage,
        string? Error);

    // One inbound line yields display text, headless-response data, and/or
    // progress activity – a step description that is advancement, not output.
    private sealed record ParsedStreamLine(
        string? TextDelta,
        ParsedResponse? Response,
        string? Activity,
        AntigravityStep? Step = null);

}
