/*
 * Holds the editable draft of one LLM connection: the endpoint, a newly typed API key, a stored
 * credential and the model, all measured against the values it started from. The provider
 * definition shapes the setup steps, actions and validation. Field edits arrive through Edit
 * callbacks. Sign-in flows run through the device or browser authorization methods and finish with
 * AcceptCredential or ClearAuthorization. CurrentConnection is shared by validation and by
 * CreateChanges, so both see the same credential choice.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// The setup draft of one LLM connection: endpoint, key, model and sign-in state. LlmSettingsManager
/// runs its actions; the draft's connection carries the version "draft", which the sign-in flows
/// expect when they hand a credential back.
/// </summary>
public sealed class LlmSettings : InferenceSettings<LlmSetupChanges>
{
    private const string DraftVersion = "draft";
    private readonly LlmProviderDefinition _provider;
    private readonly LlmConnection? _existing;
    /// <summary>
    /// Baseline model used by IsDraftDirty and by RequiresRetest in CreateChanges; it never changes
    /// after construction.
    /// </summary>
    private readonly string? _originalModelId;
    private readonly ILlmSetupEnvironment? _environment;
    private string _endpoint;
    /// <summary>
    /// Only a key typed in this draft; empty means no new key, while a previously stored secret
    /// stays in _credential.
    /// </summary>
    private string _apiKey = string.Empty;
    private string? _credential;
    /// <summary>
    /// Starts as Keep and becomes Replace when a key is typed or a credential is accepted; it
    /// drives dirtiness, reauthentication and retest.
    /// </summary>
    private SetupSecretEdit _credentialEdit = SetupSecretEdit.Keep;

    internal LlmSettings(LlmProviderDefinition provider, LlmTransport transport, SetupConfigurationIdentity identity, LlmConnection? existing, string? modelId, ILlmSetupEnvironment? environment)
        : base(provider.SetupDefinition, identity)
    {
        _provider = provider;
        _existing = existing;
        _environment = environment;
        Transport = transport;
        // The same fallback expression is the baseline in IsDraftDirty and CreateChanges, so a
        // draft that keeps the provider default is not counted as changed.
        _endpoint = existing?.Endpoint ?? provider.DefaultEndpoint;
        _credential = existing?.Credential;
        // An empty DefaultModelId counts as no model: with modelId null and DefaultModelId "",
        // ModelId is null, so validation reports model-required and the test action is disabled.
        ModelId = _originalModelId = modelId ?? (provider.DefaultModelId.Length > 0 ? provider.DefaultModelId : null);
        // Authentication is NotApplicable only when the provider has no sign-in and no external
        // tool check; otherwise it stays Unknown until something observes it.
        Status = new() { Authenticated = SignIn is null && !ChecksExternalTool ? SetupObservation.NotApplicable : SetupObservation.Unknown };
    }

    public LlmTransport Transport { get; }
    public string? ModelId { get; private set; }
    public LlmProviderSignIn? SignIn => _provider.SignIn;
    internal string? AwsProfile { get; private set; }
    internal IReadOnlyDictionary<string, string> ModelNames { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    internal LlmDeviceCode? DeviceCode { get; private set; }
    internal LlmAuthorizationSession? BrowserAuthorization { get; private set; }
    internal string AuthorizationCallback { get; private set; } = string.Empty;
    internal bool CliPrerequisite { get; set; }
    internal bool ChecksExternalTool => _provider.AuthenticationCheck == LlmProviderAuthenticationCheck.ExternalTool;
    /// <summary>A required sign-in leaves a token in the draft, unless the provider's own tool signs in (checked through it).</summary>
    internal bool RequiresSignInToken => SignIn?.IsRequired == true && !ChecksExternalTool;
    internal bool HasSignInToken => !string.IsNullOrEmpty(_credential);
    internal bool HasSignInAction => SignIn is not null;
    internal bool UsesApple => Transport == LlmTransport.AppleFoundationModels;
    /// <summary>
    /// HasSignInToken reads only _credential, so a typed but not yet accepted API key does not
    /// clear this issue.
    /// </summary>
    internal SetupIssue? MissingSignInToken => RequiresSignInToken && !HasSignInToken
        ? new SetupIssue("sign-in-required", $"{SignIn!.DisplayName} before loading models.", SignIn.ActionId)
        : null;

    /// <summary>The connection as the draft stands, under the version "draft".</summary>
    internal LlmConnection CurrentConnection()
    {
        // A typed key wins and is serialized as LlmCredential JSON; otherwise the stored
        // credential is used, which may be null.
        var credential = _apiKey.Length > 0 ? new LlmCredential { ApiKey = _apiKey }.Serialize() : _credential;
        // The with expression keeps every other field of the existing connection and overrides
        // only version, transport, endpoint and credential.
        return _existing is null
            ? new LlmConnection { Version = DraftVersion, Transport = Transport, Endpoint = _endpoint, Credential = credential }
            : _existing with { Version = DraftVersion, Transport = Transport, Endpoint = _endpoint, Credential = credential };
    }

    /// <summary>
    /// The typed key is cleared so that CurrentConnection returns the accepted credential instead
    /// of an older typed key. RefreshInteraction leaves the interaction unchanged while a device or
    /// browser authorization is still set.
    /// </summary>
    internal void AcceptCredential(string credentialJson)
    {
        _credential = credentialJson;
        _apiKey = string.Empty;
        _credentialEdit = SetupSecretEdit.Replace(credentialJson);
        RefreshInteraction();
    }

    /// <summary>
    /// Starting and re-polling a device flow are the same step: each shows the latest code and
    /// drops any browser session.
    /// </summary>
    internal void BeginDeviceAuthorization(LlmDeviceCode device) => ContinueDeviceAuthorization(device);

    internal void ContinueDeviceAuthorization(LlmDeviceCode device)
    {
        DeviceCode = device;
        BrowserAuthorization = null;
        // new Uri throws UriFormatException when VerificationUrl is not an absolute URI.
        Interaction = new SetupDeviceAuthorization(new Uri(device.VerificationUrl), device.UserCode, device.ExpiresAt, ContinueAction, CancelAction);
    }

    internal void BeginBrowserAuthorization(LlmAuthorizationSession session)
    {
        DeviceCode = null;
        BrowserAuthorization = session;
        // Each new browser session starts with an empty callback, so a paste from an earlier
        // attempt is not reused.
        AuthorizationCallback = string.Empty;
        // The callback field accepts any text, stores null as empty, and always reports Applied;
        // parsing happens elsewhere.
        Interaction = new SetupBrowserAuthorization(new Uri(session.AuthorizeUrl),
            new SetupTextField(new("authorization-callback", "Authorization code") { IsRequired = true, HelpText = "Paste the whole redirect URL or the code#state value." },
                AuthorizationCallback, string.Empty, value => { AuthorizationCallback = value ?? string.Empty; return SetupEditResult.Applied; }),
            ContinueAction, CancelAction);
    }

    internal void ClearAuthorization()
    {
        DeviceCode = null;
        BrowserAuthorization = null;
        AuthorizationCallback = string.Empty;
        // Interaction is cleared before the refresh so that, with no authorization left,
        // RefreshInteraction decides between the CLI prerequisite and nothing.
        Interaction = null;
        RefreshInteraction();
    }

    /// <summary>Shows the external prerequisite while a CLI check asks for one; an authorization in progress stays.</summary>
    internal void RefreshInteraction()
    {
        if (DeviceCode is not null || BrowserAuthorization is not null) return;
        // Shows the troubleshooting text of the first provider step, or the provider description
        // when the provider defines no steps.
        Interaction = CliPrerequisite
            ? new SetupExternalPrerequisite(_provider.SetupSteps.Count > 0 ? _provider.SetupSteps[0].Troubleshooting : _provider.Description,
                new SetupActionDescriptor("check", "Check again", SetupActionPurpose.CheckPrerequisites, SetupSideEffect.ExternalCli))
            : null;
    }

    private static SetupActionDescriptor ContinueAction { get; } = new("continue-authorization", "Continue", SetupActionPurpose.ContinueAuthentication, SetupSideEffect.Network);
    private static SetupActionDescriptor CancelAction { get; } = new("cancel-authorization", "Cancel", SetupActionPurpose.CancelAuthentication, SetupSideEffect.None);

    /// <summary>
    /// Satisfied when no token is required or when a credential is already stored.
    /// </summary>
    protected override bool IsSignInSatisfied => !RequiresSignInToken || HasSignInToken;

    /// <summary>
    /// Any typed key counts as dirty on its own, alongside a Replace edit and endpoint or model
    /// differences from their baselines.
    /// </summary>
    protected override bool IsDraftDirty =>
        _endpoint != (_existing?.Endpoint ?? _provider.DefaultEndpoint) || ModelId != _originalModelId || _credentialEdit.Kind != SetupSecretEditKind.Keep || _apiKey.Length > 0;

    protected override IReadOnlyList<SetupStep> CreateSteps()
    {
        var connection = new List<SetupField>();
        // Only URL and executable providers get an endpoint field; the executable kind also offers
        // a file picker.
        if (_provider.EndpointKind is LlmProviderEndpointKind.Url or LlmProviderEndpointKind.Executable)
            connection.Add(new SetupTextField(new("endpoint", _provider.EndpointKind == LlmProviderEndpointKind.Url ? "Endpoint" : "Program") { IsRequired = true },
                _endpoint, _provider.DefaultEndpoint, value => Edit(() => _endpoint = (value ?? string.Empty).Trim()),
                _provider.EndpointKind == LlmProviderEndpointKind.Executable ? SetupPathSelectionKind.File : null));
        // Clearing the key box resets the edit to Keep, which discards the typed key and leaves
        // the stored credential in place.
        if (_provider.AcceptsApiKey)
            connection.Add(new SetupTextField(new("api-key", "API key") { HelpText = HasSignInToken ? "A key is stored; enter a new one to replace it." : null },
                _apiKey, string.Empty, value => Edit(() => { _apiKey = (value ?? string.Empty).Trim(); _credentialEdit = _apiKey.Length > 0 ? SetupSecretEdit.Replace(new LlmCredential { ApiKey = _apiKey }.Serialize()) : SetupSecretEdit.Keep; })));
        // A blank or whitespace-only choice sets ModelId to null.
        var model = new SetupChoiceField(new("model", "Model") { IsRequired = true }, ModelId ?? string.Empty, _provider.DefaultModelId,
            value => Edit(() => ModelId = string.IsNullOrWhiteSpace(value) ? null : value.Trim()), true, SetupSideEffect.Network, SetupChoiceCapabilities.Searchable);
        // Each provider step is copied. A step with id "select-model" gets the model section and
        // only the test action. The first step gets the connection section when it has fields, and
        // the sign-in and check actions when sign-in exists. If the first step is also
        // select-model, it shows the model section but the sign-in actions.
        return [.. _provider.SetupSteps.Select((step, index) => step with
        {
            Sections = step.Id == "select-model" ? [new SetupSection("model", "Model", [model])]
                : index == 0 && connection.Count > 0 ? [new SetupSection("connection", "Connection", connection)]
                : step.Sections,
            ActionIds = index == 0 && SignIn is not null ? [SignIn.ActionId, "check"] : step.Id == "select-model" ? ["test"] : step.ActionIds
        })];
    }

    protected override IReadOnlyList<SetupActionDescriptor> CreateActions()
    {
        var actions = new List<SetupActionDescriptor>();
        // The browser-code flow adds BrowserInteraction to its side effects; other flows declare
        // network use only.
        if (SignIn is not null)
            actions.Add(new(SignIn.ActionId, SignIn.DisplayName, SetupActionPurpose.Authenticate, SignIn.Flow == LlmProviderSignInFlow.BrowserCode ? SetupSideEffect.Network | SetupSideEffect.BrowserInteraction : SetupSideEffect.Network));
        actions.Add(new("check", "Check connection", SetupActionPurpose.CheckPrerequisites, ChecksExternalTool ? SetupSideEffect.ExternalCli : SetupSideEffect.Network));
        // The test action is disabled until a model is chosen, and the reason text is shown only
        // in that case.
        actions.Add(new("test", "Send a test prompt", SetupActionPurpose.Test, SetupSideEffect.Network | SetupSideEffect.PotentialBilling, ModelId is not null, ModelId is null ? "Choose a model first." : null));
        return actions;
    }

    protected override SetupValidation ValidateDraft()
    {
        var issues = new List<SetupIssue>();
        if (_provider.EndpointKind == LlmProviderEndpointKind.Url && !(Uri.TryCreate(_endpoint, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
            issues.Add(new SetupIssue("endpoint-invalid", "The endpoint must be an absolute http or https URL.", "endpoint", null, SetupIssueSeverity.Error));
        if (ModelId is null)
            issues.Add(new SetupIssue("model-required", "Choose a model.", "model", null, SetupIssueSeverity.Error));
        // The environment checks the draft connection, including any typed key, before anything is
        // saved.
        if (_environment is not null) issues.AddRange(_environment.Validate(CurrentConnection()).Issues);
        return new SetupValidation(issues);
    }

    protected internal override LlmSetupChanges CreateChanges()
    {
        // The secret is stripped from the connection, and any new secret travels separately as
        // _credentialEdit.
        var connection = CurrentConnection() with { Credential = null };
        var endpointChanged = _endpoint != (_existing?.Endpoint ?? _provider.DefaultEndpoint);
        // A missing model is saved as an empty string. If only the model changed,
        // RequiresReauthentication is false and RequiresRetest is true.
        return new LlmSetupChanges(Identity, new LlmSetupConfiguration(connection, ModelId ?? string.Empty), _credentialEdit,
            RequiresReauthentication: endpointChanged || _credentialEdit.Kind != SetupSecretEditKind.Keep,
            RequiresRetest: endpointChanged || ModelId != _originalModelId || _credentialEdit.Kind != SetupSecretEditKind.Keep);
    }
}
