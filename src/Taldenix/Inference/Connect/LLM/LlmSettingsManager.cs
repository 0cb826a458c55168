/*
 * Runs setup for one LLM connection draft. It opens settings for a transport, answers choice
 * queries for AWS profiles, regions and models, and runs the sign-in, check and test actions. Each
 * public entry point enters an operation on a shared lifetime and uses that operation's token.
 * Every await is followed by a Fence, so work stops once the caller cancels or the owner starts
 * retiring. Each action builds a short-lived provider service that reads and writes the draft only
 * through SettingsSource. Retirement waits for admitted operations, then drops every borrowed
 * reference and detaches the commit target.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Owns LLM setup, checks, continuations, and test actions for the saved draft.
/// </summary>
public sealed class LlmSettingsManager : InferenceSettingsManager<LlmSettings, LlmSetupChanges>, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The four reference fields are nulled on retirement, so they are nullable. Code reaches them
    /// only after a Fence has confirmed the owner is not stopping.
    /// </summary>
    private IReadOnlyDictionary<LlmTransport, ILlmClient>? _clients;
    private IReadOnlyList<ILlmAuthenticator>? _authenticators;
    private IReadOnlyDictionary<LlmTransport, ILlmSetupEnvironment>? _environments;
    private LlmAgentProviderService? _agents;
    /// <summary>
    /// Admits operations and supplies their tokens. It also blocks retirement until admitted
    /// operations leave, and reports stopping through ThrowIfStopping.
    /// </summary>
    private readonly LlmOperationLifetime _lifetime = new();

    internal LlmSettingsManager(
        IReadOnlyDictionary<LlmTransport, ILlmClient> clients,
        IEnumerable<ILlmAuthenticator> authenticators,
        IReadOnlyDictionary<LlmTransport, ILlmSetupEnvironment> environments,
        ISetupCommitTarget<LlmSetupChanges> target,
        LlmAgentProviderService? agents = null) : base(target)
    {
        _clients = clients;
        // Materializes the authenticator sequence once, so each service built later gets the same
        // list.
        _authenticators = [.. authenticators];
        _environments = environments;
        _agents = agents;
    }

    /// <summary>
    /// Creates a session using the selected provider's independent persistence shape.
    /// </summary>
    public Task<LlmSettings> OpenAsync(LlmTransport transport, SetupConfigurationIdentity identity, LlmConnection? existing = null, string? modelId = null, CancellationToken cancellationToken = default)
    {
        // The operation's token is used from here on instead of the caller's token, so both caller
        // cancellation and retirement end the work.
        using var operation = _lifetime.Enter(cancellationToken);
        var client = Client(transport);
        var definition = client.ProviderDefinition;
        // Fences between steps make a retirement that starts mid-call cancel the open instead of
        // building settings from a retiring owner.
        Fence(operation.Token);
        var activeTransport = client.Transport;
        Fence(operation.Token);
        // The environment is null when none is registered for the transport, so the AWS profile
        // and region choices are later reported as unavailable.
        var settings = new LlmSettings(definition, activeTransport, identity, existing, modelId, _environments!.GetValueOrDefault(transport));
        Fence(operation.Token);
        return Task.FromResult(settings);
    }

    /// <inheritdoc />
    public override async Task<SetupActionResult> RunAsync(InferenceSettings settings, string actionId, IProgress<SetupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Enter(cancellationToken);
        // The base call dispatches to RunCoreAsync with the operation token, not the caller's
        // token.
        var result = await base.RunAsync(settings, actionId, progress, operation.Token).ConfigureAwait(false);
        // A result that finishes after cancellation or retirement is replaced with Superseded,
        // even if the base reported success, so callers ignore stale outcomes.
        return IsStopping(operation.Token) ? new SetupActionResult(SetupActionState.Superseded) : result;
    }

    /// <inheritdoc />
    public override async Task<SetupChoicePage> QueryChoicesAsync(InferenceSettings settings, string fieldId, SetupChoiceQuery query, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Enter(cancellationToken);
        var page = await base.QueryChoicesAsync(settings, fieldId, query, operation.Token).ConfigureAwait(false);
        // Same rule as RunAsync: a page produced while stopping becomes an empty Superseded page.
        return IsStopping(operation.Token) ? new SetupChoicePage([], State: SetupChoiceState.Superseded) : page;
    }

    /// <inheritdoc />
    public override async Task<SetupCommitResult> SaveAsync(InferenceSettings settings, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Enter(cancellationToken);
        // Saving is only admitted through the lifetime, so retirement waits for an in-flight save.
        return await base.SaveAsync(settings, operation.Token).ConfigureAwait(false);
    }
    /// <inheritdoc />
    protected override async Task<SetupActionResult> RunCoreAsync(LlmSettings settings, SetupActionDescriptor action, IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        Fence(cancellationToken);
        // Checks the draft connection before any provider call, both for the actions below and for
        // the choice queries.
        RuntimeInputAdmission.Validate(settings.CurrentConnection());
        // The service is created per action and disposed when the action returns.
        await using var service = Service(settings, cancellationToken);
        Fence(cancellationToken);
        switch (action.Id)
        {
            // This case matches only when the settings expose a sign-in action whose id equals the
            // requested one. The device-code or browser flow then stores its start state in the
            // settings.
            case var id when id == settings.SignIn?.ActionId:
                if (settings.SignIn.Flow == LlmProviderSignInFlow.DeviceCode)
                {
                    var start = await service.StartDeviceLoginAsync(settings.Transport, cancellationToken).ConfigureAwait(false);
                    Fence(cancellationToken);
                    settings.BeginDeviceAuthorization(start);
                }
                else
                {
                    var start = await service.StartBrowserLoginAsync(settings.Transport, cancellationToken).ConfigureAwait(false);
                    Fence(cancellationToken);
                    settings.BeginBrowserAuthorization(start);
                }
                // NeedsInteraction hands the stored interaction back to the caller. The caller is
                // then expected to run continue-authorization.
                return new SetupActionResult(SetupActionState.NeedsInteraction, Interaction: settings.Interaction);
            case "continue-authorization":
                return await ContinueAuthorizationAsync(settings, service, progress, cancellationToken).ConfigureAwait(false);
            case "cancel-authorization":
                settings.ClearAuthorization();
                return SetupActionResult.Completed;
            case "check":
                return await CheckAsync(settings, service, cancellationToken).ConfigureAwait(false);
            case "test":
                return await TestAsync(settings, service, cancellationToken).ConfigureAwait(false);
            default:
                // Any id not matched above, including a sign-in id when the settings have none,
                // yields Unknown.
                return new SetupActionResult(SetupActionState.Unknown);
        }
    }

    /// <inheritdoc />
    protected override async Task<SetupChoicePage> QueryProviderChoicesAsync(LlmSettings settings, string fieldId, SetupChoiceQuery query, CancellationToken cancellationToken)
    {
        Fence(cancellationToken);
        RuntimeInputAdmission.Validate(settings.CurrentConnection());
        // May be null; the aws-profile and aws-region cases then fall through to the Unavailable
        // page at the end.
        var environment = _environments!.GetValueOrDefault(settings.Transport);
        switch (fieldId)
        {
            case "aws-profile" when environment is not null:
                var profiles = await environment.GetProfilesAsync(cancellationToken).ConfigureAwait(false);
                Fence(cancellationToken);
                return InferenceSettings.Page(query, profiles);
            case "aws-region" when environment is not null:
                // Regions are listed for the currently selected AWS profile, so the profile should
                // be chosen first.
                var regions = await environment.GetRegionsAsync(settings.AwsProfile, cancellationToken).ConfigureAwait(false);
                Fence(cancellationToken);
                return InferenceSettings.Page(query, regions);
            case "model":
            // Fields with the context-model- prefix share the model listing. Only the main model
            // field refreshes ModelNames.
            case var id when id.StartsWith("context-model-", StringComparison.Ordinal):
                // Without a required sign-in token, no service is built and the page carries the
                // missing-token issue.
                var missingToken = settings.MissingSignInToken;
                if (missingToken is not null)
                {
                    return new SetupChoicePage([], State: SetupChoiceState.Unavailable, Issues: [missingToken]);
                }
                await using (var service = Service(settings, cancellationToken))
                {
                    Fence(cancellationToken);
                    var capabilities = await service.GetCapabilitiesAsync(settings.Identity.Id, cancellationToken).ConfigureAwait(false);
                    Fence(cancellationToken);
                    if (capabilities.SupportsModelListing == InferenceSupport.Unsupported)
                    {
                        return new SetupChoicePage([], State: SetupChoiceState.Unavailable, Issues:
                        [
                            new SetupIssue("manual-model", "This connection requires manual model entry.", "model")
                        ]);
                    }
                    var models = await service.ListModelsAsync(settings.Identity.Id, cancellationToken).ConfigureAwait(false);
                    Fence(cancellationToken);
                    if (fieldId == "model")
                    {
                        // DistinctBy keeps the first model per id, so ToDictionary never fails on
                        // duplicate ids from the provider.
                        settings.ModelNames = models
                            .DistinctBy(model => model.Id, StringComparer.Ordinal)
                            .ToDictionary(model => model.Id, model => model.DisplayName, StringComparer.Ordinal);
                    }
                    // The choice description is the availability reason, falling back to the
                    // owner. Choices are ordered ordinally by model id.
                    return InferenceSettings.Page(query, models
                        .Select(model => new SetupChoice(model.Id, model.DisplayName, model.AvailabilityReason ?? model.OwnedBy) { Tags = ModelTags(model) })
                        .OrderBy(choice => choice.Value, StringComparer.Ordinal));
                }
        }
        // Reached for unrecognized fields, and for AWS fields when no environment is registered.
        return new SetupChoicePage([], State: SetupChoiceState.Unavailable);
    }

    /// <summary>
    /// Builds display tags for a model choice. A model without capabilities gets no tags at all,
    /// even if it reports a context size.
    /// </summary>
    private static string[] ModelTags(LlmModel model)
    {
        var capabilities = model.Capabilities;
        if (capabilities is null) return [];
        var tags = new List<string>();
        // The token count is divided by 1000 with invariant formatting; for example, 128000 gives
        // "128K context".
        if (model.MaxContextTokens is { } tokens) tags.Add(string.Create(CultureInfo.InvariantCulture, $"{tokens / 1000}K context"));
        if (capabilities.SupportsPromptImages == InferenceSupport.Supported) tags.Add("Images");
        if (capabilities.SupportsReasoning == InferenceSupport.Supported) tags.Add("Thinking");
        return [.. tags];
    }

    /// <summary>
    /// Completes a pending device or browser sign-in stored in the settings. With neither pending,
    /// it returns Unknown.
    /// </summary>
    private async Task<SetupActionResult> ContinueAuthorizationAsync(LlmSettings settings, LlmProviderService service, IProgress<SetupProgress>? progress, CancellationToken token)
    {
        if (settings.DeviceCode is LlmDeviceCode device)
        {
            progress?.Report(new SetupProgress("authorizing", "Waiting for device authorization."));
            Fence(token);
            try
            {
                // Waits the device flow's polling interval before each attempt, at least one
                // second: an interval of 0 waits 1 second, an interval of 5 waits 5.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, device.IntervalSeconds)), token).ConfigureAwait(false);
                Fence(token);
                // The expected version "draft" matches the only version SettingsSource accepts
                // when the credential is saved.
                await service.CompleteDeviceLoginAsync(settings.Transport, settings.Identity.Id, device.DeviceAuthId, device.UserCode, "draft", token).ConfigureAwait(false);
            }
            catch (LlmAuthPendingException pending)
            {
                Fence(token);
                // A pending answer records the next poll state and asks for interaction again. The
                // caller repeats continue-authorization until it succeeds or the flow is
                // cancelled.
                settings.ContinueDeviceAuthorization(device.AfterPending(pending));
                return new SetupActionResult(SetupActionState.NeedsInteraction, Interaction: settings.Interaction);
            }
        }
        else if (settings.BrowserAuthorization is { } browser)
        {
            await service.CompleteBrowserLoginAsync(settings.Identity.Id, browser, settings.AuthorizationCallback, "draft", token).ConfigureAwait(false);
        }
        else
        {
            return new SetupActionResult(SetupActionState.Unknown);
        }

        Fence(token);
        // Only reached after the device or browser login completed without a pending exception.
        // The stored flow is cleared and the draft is marked authenticated.
        settings.ClearAuthorization();
        settings.Status = settings.Status with { Authenticated = SetupObservation.Known(true) };
        return SetupActionResult.Completed;
    }

    private async Task<SetupActionResult> CheckAsync(LlmSettings settings, LlmProviderService service, CancellationToken token)
    {
        Fence(token);
        // Resets both observations first, so a failed check leaves them Unknown instead of showing
        // stale results.
        settings.Status = settings.Status
            with
        {
            Authenticated = SetupObservation.Unknown,
            Verified = SetupObservation.Unknown
        };
        if (settings.ChecksExternalTool)
        {
            // Connections that rely on an external program are checked by asking the program for
            // its sign-in state instead of listing models.
            return await CheckCliAsync(settings, service, token).ConfigureAwait(false);
        }
        var capabilities = await service.GetCapabilitiesAsync(settings.Identity.Id, token).ConfigureAwait(false);
        Fence(token);
        if (capabilities.SupportsModelListing == InferenceSupport.Unsupported)
        {
            // When the provider cannot list models, the check proves nothing. Status stays Unknown
            // and a warning points to the inference test.
            return new SetupActionResult(SetupActionState.Unknown, Issues:
            [
                new SetupIssue("explicit-test-required", "This provider requires an explicit inference test to confirm remote access.", null, null, SetupIssueSeverity.Warning)
            ]);
        }
        // The model list itself is discarded; a successful call is the evidence that the
        // connection is reachable.
        await service.ListModelsAsync(settings.Identity.Id, token).ConfigureAwait(false);
        Fence(token);
        // Google Vertex AI and the two Azure OpenAI transports stay unverified after listing
        // models. Every other transport is marked verified here.
        settings.Status = settings.Status with
        {
            Authenticated = SetupObservation.Known(true),
            Verified = settings.Transport is LlmTransport.GoogleVertexAi or LlmTransport.AzureOpenAiResponses or LlmTransport.AzureOpenAiChat
                ? SetupObservation.Unknown
                : SetupObservation.Known(true)
        };
        settings.CliPrerequisite = false;
        settings.RefreshInteraction();
        return new SetupActionResult(SetupActionState.Completed) { Message = "The connection answered and listed its models." };
    }

    /// <summary>
    /// Derives Installed, Authenticated and Verified from the external program's authentication
    /// state. Authenticated also requires a sign-in token when the settings demand one.
    /// </summary>
    private async Task<SetupActionResult> CheckCliAsync(LlmSettings settings, LlmProviderService service, CancellationToken token)
    {
        settings.Status = settings.Status with { Installed = SetupObservation.Unknown };
        var state = await service.CheckAuthenticationAsync(settings.Identity.Id, token).ConfigureAwait(false);
        Fence(token);
        var installed = state != ExternalAuthenticationState.NotInstalled;
        var authenticated = state == ExternalAuthenticationState.SignedIn && (!settings.RequiresSignInToken || settings.HasSignInToken);
        settings.Status = settings.Status with
        {
            Installed = SetupObservation.Known(installed),
            Authenticated = SetupObservation.Known(authenticated),
            Verified = SetupObservation.Known(authenticated)
        };
        // Because && binds tighter than ||, this reads as "not installed, or not signed in with no
        // sign-in action to fix it". For example, an installed but signed-out program with a
        // sign-in action still completes with the "not signed in" message.
        settings.CliPrerequisite = !installed || !authenticated && !settings.HasSignInAction;
        settings.RefreshInteraction();
        return settings.CliPrerequisite ? new SetupActionResult(SetupActionState.NeedsInteraction, Interaction: settings.Interaction)
            : new SetupActionResult(SetupActionState.Completed) { Message = authenticated ? "The program is installed and signed in." : "The program is installed but not signed in." };
    }

    /// <summary>
    /// Sends one short prompt and marks the draft Ready and Verified from the outcome. Elapsed time
    /// covers the whole exchange.
    /// </summary>
    private async Task<SetupActionResult> TestAsync(LlmSettings settings, LlmProviderService service, CancellationToken token)
    {
        Fence(token);
        settings.Status = settings.Status with { Ready = SetupObservation.Unknown };
        var answer = new StringBuilder();
        var timestamp = Stopwatch.GetTimestamp();
        var passed = false;
        // The agent session path is taken only for the Bedrock AgentCore transport when its client
        // also implements the agent interface. Every other case uses a plain chat completion that
        // requires ModelId to be set.
        if (settings.Transport == LlmTransport.AwsBedrockAgentCore && Client(settings.Transport) is ILlmAgentClient agentClient)
        {
            await using var session = await agentClient.StartSessionAsync(settings.Identity.Id, settings.CurrentConnection(), new LlmAgentSessionOptions
            {
                ModelId = settings.ModelId,
                Runtime = new LlmAgentNativeRuntimeOptions
                {
                    WorkingDirectory = string.Empty,
                    Policy = new LlmAgentHostRuntimePolicy { Sandbox = LlmAgentSandboxMode.ReadOnly }
                },
                ToolHandler = static (_, _) => throw new NotSupportedException("Setup tests grant no host tools.")
            }, token).ConfigureAwait(false);
            Fence(token);
            await foreach (var item in session.RunTurnAsync(new LlmAgentTurnRequest { Input = [new LlmAgentTextContent("Reply with OK. Do not use tools.")] }, token).ConfigureAwait(false))
            {
                Fence(token);
                if (item is LlmAgentTextDeltaEvent delta) answer.Append(delta.Delta);
                // Pass or fail comes from the completed-turn event. If several arrive, the last
                // one decides.
                if (item is LlmAgentTurnCompletedEvent completed) passed = completed.Status == LlmAgentTurnStatus.Completed;
            }
        }
        else
        {
            var result = await service.CompleteAsync(settings.Identity.Id, new LlmChatRequest { ModelId = settings.ModelId!, Messages = [new LlmChatMessage("user", "Reply with OK.")] }, token).ConfigureAwait(false);
            Fence(token);
            // Apple connections also pass when the answer was context-truncated but still has
            // text.
            passed = result.Status == LlmCompletionStatus.Completed
                || settings.UsesApple && result.Status == LlmCompletionStatus.ContextTruncated && !string.IsNullOrWhiteSpace(result.Text);
            answer.Append(result.Text);
        }

        var elapsed = Stopwatch.GetElapsedTime(timestamp);
        Fence(token);
        settings.Status = settings.Status with
        {
            Ready = SetupObservation.Known(passed),
            Verified = SetupObservation.Known(passed)
        };
        if (!passed)
        {
            return new SetupActionResult(SetupActionState.Failed, Issues:
            [
                new SetupIssue("test-incomplete", "The provider did not complete the test.", null, null, SetupIssueSeverity.Warning)
            ])
            { Elapsed = elapsed };
        }
        var text = answer.ToString().Trim();
        // Falls back to the raw model id when the id has no display name from a model listing.
        var model = settings.ModelNames.GetValueOrDefault(settings.ModelId!) ?? settings.ModelId;
        return new SetupActionResult(SetupActionState.Completed)
        {
            Message = $"{model} answered \"{(text.Length > 120 ? text[..120] : text)}\"",
            Elapsed = elapsed
        };
    }

    private ILlmClient Client(LlmTransport transport)
    {
        // A transport without a registered client fails with NotSupportedException instead of a
        // silent fallback.
        if (!_clients!.TryGetValue(transport, out var client)) throw new NotSupportedException($"No LLM client is registered for transport {transport}.");
        return client;
    }
    private LlmProviderService Service(LlmSettings settings, CancellationToken token)
    {
        Fence(token);
        // The service sees only this draft's client, reads connections through SettingsSource, and
        // gets a callback that applies the same Fence with this token.
        return new LlmProviderService(new SettingsSource(settings, this), [Client(settings.Transport)], _authenticators!, () => Fence(token));
    }
    /// <summary>
    /// Throws if the token is cancelled or the lifetime is stopping. The lifetime's
    /// ObjectDisposedException is rethrown as OperationCanceledException, so callers handle both
    /// through a single cancellation path.
    /// </summary>
    private void Fence(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try { _lifetime.ThrowIfStopping(); }
        catch (ObjectDisposedException exception) { throw new OperationCanceledException("The LLM settings owner is retiring.", exception, token); }
    }

    /// <summary>
    /// Non-throwing counterpart of Fence, used to decide whether a finished result must be reported
    /// as superseded.
    /// </summary>
    private bool IsStopping(CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return true;
        }
        try
        {
            _lifetime.ThrowIfStopping();
            return false;
        }
        catch (ObjectDisposedException)
        {
            return true;
        }
    }

    /// <summary>
    /// Waits for admitted work, then drops references to the borrowed LLM seam.
    /// </summary>
    public void Dispose()
    {
        // Blocks the calling thread until retirement, including waiting for admitted work, has
        // finished.
        Retire().GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync() => new(Retire());

    /// <summary>
    /// The callback runs through the lifetime's retirement, so references are dropped only after
    /// admitted operations have left.
    /// </summary>
    private Task Retire() => _lifetime.RetireAsync(() =>
    {
        _clients = null;
        _authenticators = null;
        _environments = null;
        Interlocked.Exchange(ref _agents, null);
        // Detaching the commit target means no further save can reach it after retirement.
        DetachCommitTarget();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Exposes only this draft's connection to the provider service and routes sign-in credentials
    /// back into the draft.
    /// </summary>
    private sealed class SettingsSource(LlmSettings settings, LlmSettingsManager owner) : ILlmConnectionSource
    {
        public Task<LlmConnection?> GetConnectionAsync(string connectionId, CancellationToken cancellationToken = default)
        {
            owner.Fence(cancellationToken);
            // Any other connection id resolves to null, so a service cannot read connections
            // outside this draft.
            return Task.FromResult(connectionId == settings.Identity.Id ? settings.CurrentConnection() : null);
        }
        public Task SaveCredentialAsync(string connectionId, string credentialJson, string expectedVersion, CancellationToken cancellationToken = default)
        {
            owner.Fence(cancellationToken);
            // Rejects credentials for another connection or for any version other than "draft".
            // ContinueAuthorizationAsync always passes "draft".
            if (connectionId != settings.Identity.Id || expectedVersion != "draft") throw new InvalidOperationException("The sign-in does not belong to these settings.");
            settings.AcceptCredential(credentialJson);
            return Task.CompletedTask;
        }
    }
}
